using System;

namespace DRAREREX.IIDK
{
    /// <summary>
    /// Arguments of IIntellectConnectorEvent; nothing raises them in this module.
    /// </summary>
    public class DrarerexVideoFrameEventArgs : EventArgs
    {
    }

    public class DrarerexMessageEventArgs : EventArgs
    {
    }
}
