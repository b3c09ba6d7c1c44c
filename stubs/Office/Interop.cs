// Stand-in for Office's own interop types (Extensibility, Microsoft.Office.Core and the typed
// Word/Excel/PowerPoint interfaces). Only the members that the add-in uses are declared; the
// stand-in object model in this folder implements them.
using System;

namespace Extensibility
{
    public enum ext_ConnectMode { ext_cm_AfterStartup = 0, ext_cm_Startup = 1 }
    public enum ext_DisconnectMode { ext_dm_HostShutdown = 0, ext_dm_UserClosed = 1 }

    public interface IDTExtensibility2
    {
        void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);
        void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom);
        void OnAddInsUpdate(ref Array custom);
        void OnStartupComplete(ref Array custom);
        void OnBeginShutdown(ref Array custom);
    }
}

namespace Microsoft.Office.Core
{
    public enum MsoTriState { msoTrue = -1, msoFalse = 0 }

    public interface ICTPFactory
    {
        object CreateCTP(string CTPAxID, string CTPTitle, object CTPParentWindow);
    }

    public interface ICustomTaskPaneConsumer
    {
        void CTPFactoryAvailable(ICTPFactory CTPFactoryInst);
    }

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }
}

namespace Microsoft.Office.Interop.Word
{
    public enum WdCollapseDirection { wdCollapseEnd = 0, wdCollapseStart = 1 }
}

namespace Microsoft.Office.Interop.Excel
{
    public interface Range
    {
        Range Rows { get; }
        Range Columns { get; }
        int Count { get; }
        object Value2 { get; set; }
    }

    public interface Worksheet
    {
        Range UsedRange { get; }
    }
}

namespace Microsoft.Office.Interop.PowerPoint
{
    using Microsoft.Office.Core;

    public interface TextRange { string Text { get; set; } }

    public interface TextFrame
    {
        MsoTriState HasText { get; }
        TextRange TextRange { get; }
    }

    public interface Series
    {
        object XValues { get; set; }
        object Values { get; set; }
    }

    public interface Chart
    {
        object SeriesCollection(object Index);
    }

    public interface Shape
    {
        MsoTriState HasTextFrame { get; }
        TextFrame TextFrame { get; }
        MsoTriState HasChart { get; }
        Chart Chart { get; }
    }
}
