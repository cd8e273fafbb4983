/*
 * Outcome of an execution: a success flag and any exception raised.
 */
using System;

namespace QuareFen.Processes
{
    public record ExecutionResult(bool Success, Exception Error);
}
