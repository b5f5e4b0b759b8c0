/*
 * Callbacks for connection, disconnection, video frame and message events, each using the standard
 * sender-plus-arguments handler shape.
 */
using System;

namespace DRAREREX.IIDK
{
    public interface IIntellectConnectorEvent
    {
        void OnConnected(object sender, EventArgs args);
        void OnDisconnected(object sender, EventArgs args);
        void OnVideoFrame(object sender, DrarerexVideoFrameEventArgs args);
        void OnMessage(object sender, DrarerexMessageEventArgs args);
    }
}
