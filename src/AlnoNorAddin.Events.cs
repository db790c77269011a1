/*
 * Connects the add-in to the host's notifications: HookEvents attaches five application-level
 * handlers, and SubscribeDocEvents attaches one ModifyNotify handler per document, each forwarding
 * to OnModelChange. What gets attached is kept, with delegates in fields and removal actions in
 * _docSubs keyed by GetDocKey, so detaching later uses the exact instances that were added.
 * HookEvents needs swApp set first, or the first += throws.
 */
using System;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

public partial class AlnoNorAddin {

    /// <summary>
    /// Takes the application's events and adds the five handlers. The delegates are kept in fields
    /// so DisconnectFromSW can remove the same instances.
    /// </summary>
    void HookEvents() {
        // This is a plain cast, so a swApp without the events interface throws
        // InvalidCastException here, before any handler is attached.
        swEvents = (DSldWorksEvents_Event)swApp;
        activeDocChangeDelegate = new DSldWorksEvents_ActiveDocChangeNotifyEventHandler(OnActiveDocChange);
        fileOpenDelegate = new DSldWorksEvents_FileOpenNotify2EventHandler(OnFileOpen);
        fileCloseDelegate = new DSldWorksEvents_FileCloseNotifyEventHandler(OnFileClose);
        commandCloseDelegate = new DSldWorksEvents_CommandCloseNotifyEventHandler(OnCommandClose);
        idleDelegate = new DSldWorksEvents_OnIdleNotifyEventHandler(OnIdle);
        swEvents.ActiveDocChangeNotify += activeDocChangeDelegate;
        swEvents.FileOpenNotify2 += fileOpenDelegate;
        swEvents.FileCloseNotify += fileCloseDelegate;
        swEvents.CommandCloseNotify += commandCloseDelegate;
        swEvents.OnIdleNotify += idleDelegate;
        Log("EVENTS_HOOKED");
    }

    /// <summary>
    /// Subscribes the document's ModifyNotify once per document key, and stores the action that
    /// removes it for UnsubscribeDocEvents.
    /// </summary>
    void SubscribeDocEvents(IModelDoc2 doc) {
        string key = GetDocKey(doc);
        // A second call for the same key returns early, so one change never runs OnModelChange
        // twice. A document with no key is never tracked.
        if (key == null || _docSubs.ContainsKey(key)) return;
        // GetType here is the IModelDoc2 member that gives the document kind as an int, not
        // object.GetType.
        switch ((swDocumentTypes_e)doc.GetType()) {
            case swDocumentTypes_e.swDocPART:
                var part = (PartDoc)doc;
                DPartDocEvents_ModifyNotifyEventHandler onPart = () => OnModelChange("ModifyNotify");
                part.ModifyNotify += onPart;
                // The removal action captures onPart itself, because -= removes only a delegate
                // equal to the one that was added.
                _docSubs[key] = () => part.ModifyNotify -= onPart;
                break;
            case swDocumentTypes_e.swDocASSEMBLY:
                var assembly = (AssemblyDoc)doc;
                DAssemblyDocEvents_ModifyNotifyEventHandler onAssembly = () => OnModelChange("ModifyNotify");
                assembly.ModifyNotify += onAssembly;
                _docSubs[key] = () => assembly.ModifyNotify -= onAssembly;
                break;
            case swDocumentTypes_e.swDocDRAWING:
                var drawing = (DrawingDoc)doc;
                DDrawingDocEvents_ModifyNotifyEventHandler onDrawing = () => OnModelChange("ModifyNotify");
                drawing.ModifyNotify += onDrawing;
                _docSubs[key] = () => drawing.ModifyNotify -= onDrawing;
                break;
            default:
                // Any other kind stores and logs nothing, so a later call for the same document
                // tries again.
                return;
        }
        Log("DOC_SUBSCRIBED | " + key);
    }
}
