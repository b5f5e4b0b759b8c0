using System;

namespace ForwardCommon.StreamProcessor
{
    /// <summary>
    /// Параметры об окончании обработки массива байт
    /// </summary>
    class DataReadyArgs : EventArgs
    {
        /// <summary>
        /// Holds the array passed in without copying it.
        /// </summary>
        private byte[] _data;

        public DataReadyArgs(byte[] data)
        {
            _data = data;
        }

        /// <summary>
        /// Массив данных для обработки
        /// </summary>
        public byte[] Data
        {
            get { return _data; }
        }
    }
}
