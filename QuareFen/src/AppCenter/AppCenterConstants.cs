namespace QuareFen.AppCenter
{
    internal class AppCenterConstants
    {
        //Naming convention: [Executable name][Sent event name]EventWaitHandleName
        //ie.AppCenterMainWindowShown -> executable name is AppCenter and the event name is MainWindowShown
        public const string MainWindowShownEventWaitHandleName = "AppCenterMainWindowShown";
    }
}
