// Stands in, beside PowerPoint.cs, for the Office interop assemblies PowerPoint's add-ins
// compile against: Office's core types (Microsoft.Office.Core) and Extensibility's
// IDTExtensibility2, the interface PowerPoint calls on a COM add-in. Only the members
// ZalvaTix uses, with Office's own values.
using System;

namespace Microsoft.Office.Core
{
    public enum MsoTriState { msoFalse = 0, msoTrue = -1 }

    public enum MsoFillType { msoFillSolid = 1 }

    public enum MsoAutoShapeType { msoShapeRectangle = 1, msoShapeRoundedRectangle = 5 }
}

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
