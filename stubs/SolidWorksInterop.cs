// Stand-in for the SolidWorks interop assemblies (SolidWorks.Interop.sldworks and
// SolidWorks.Interop.swconst). SolidWorks is a CAD host program that can't run here: these are
// only the types and members the add-in calls, in the shapes it uses them.
namespace SolidWorks.Interop.sldworks
{
    public delegate int DSldWorksEvents_ActiveDocChangeNotifyEventHandler();
    public delegate int DSldWorksEvents_FileOpenNotify2EventHandler(string FileName);
    public delegate int DSldWorksEvents_FileCloseNotifyEventHandler(string FileName, int reason);
    public delegate int DSldWorksEvents_CommandCloseNotifyEventHandler(int Command, int reason);
    public delegate int DSldWorksEvents_OnIdleNotifyEventHandler();
    public delegate int DPartDocEvents_ModifyNotifyEventHandler();
    public delegate int DAssemblyDocEvents_ModifyNotifyEventHandler();
    public delegate int DDrawingDocEvents_ModifyNotifyEventHandler();

    public interface DSldWorksEvents_Event
    {
        event DSldWorksEvents_ActiveDocChangeNotifyEventHandler ActiveDocChangeNotify;
        event DSldWorksEvents_FileOpenNotify2EventHandler FileOpenNotify2;
        event DSldWorksEvents_FileCloseNotifyEventHandler FileCloseNotify;
        event DSldWorksEvents_CommandCloseNotifyEventHandler CommandCloseNotify;
        event DSldWorksEvents_OnIdleNotifyEventHandler OnIdleNotify;
    }

    public interface ISldWorks
    {
        bool SetAddinCallbackInfo2(long ModuleHandle, object AddinCallbacks, int Cookie);
        object Frame();
        ModelDoc2 IActiveDoc2 { get; }
        ITaskpaneView CreateTaskpaneView3(object ImageList, string Tooltip);
        ITaskpaneView CreateTaskpaneView2(string Bitmap, string ToolTip);
    }

    public interface IFrame
    {
        int GetHWnd();
    }

    public interface ITaskpaneView
    {
        bool DisplayWindowFromHandle(int hWnd);
        bool ShowView();
        bool DeleteView();
    }

    public interface IModelDoc2
    {
        string GetPathName();
        string GetTitle();
        int GetType();
        SketchManager SketchManager { get; }
    }

    public interface ModelDoc2 : IModelDoc2 { }

    public interface SketchManager
    {
        Sketch ActiveSketch { get; }
    }

    public interface Sketch { }

    public interface PartDoc
    {
        event DPartDocEvents_ModifyNotifyEventHandler ModifyNotify;
    }

    public interface AssemblyDoc
    {
        event DAssemblyDocEvents_ModifyNotifyEventHandler ModifyNotify;
    }

    public interface DrawingDoc
    {
        event DDrawingDocEvents_ModifyNotifyEventHandler ModifyNotify;
    }
}

namespace SolidWorks.Interop.swconst
{
    /// <summary>
    /// Only four kinds are defined here, whereas SolidWorks's swDocumentTypes_e goes on with
    /// further kinds such as swDocLAYOUT, which code switching on these values would also meet.
    /// </summary>
    public enum swDocumentTypes_e
    {
        swDocNONE = 0,
        swDocPART = 1,
        swDocASSEMBLY = 2,
        swDocDRAWING = 3
    }
}
