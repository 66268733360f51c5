// Stand-in for NetOffice's Word enums: only the members that MxConv names, with Word's values.

namespace NetOffice.WordApi.Enums
{
    public enum WdAlertLevel
    {
        wdAlertsNone = 0
    }

    public enum WdSaveFormat
    {
        wdFormatHTML = 8,
        wdFormatXML = 11,
        wdFormatDocumentDefault = 16
    }

    public enum WdSaveOptions
    {
        wdDoNotSaveChanges = 0
    }
}
