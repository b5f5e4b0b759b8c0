/*
 * Bytes go in through AddBytes; finished blocks come out through OnDataReady.
 */
using System;

namespace ForwardCommon.StreamProcessor
{
    interface IByteStreamSplitter
    {
        void AddBytes(byte[] bytes);
        event EventHandler<DataReadyArgs> OnDataReady;
    }
}
