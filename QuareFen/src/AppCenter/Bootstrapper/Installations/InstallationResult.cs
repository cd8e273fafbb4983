/*
 * Positional record holding one package's installation outcome: success flag, version and error.
 */
using System;

namespace QuareFen.AppCenter.Bootstrapper.Installations
{
	public record InstallationResult
	(
		PackageInfo PackageInfo,
		bool IsSuccessful,
		Version Version,
		Exception Error
	);
}
