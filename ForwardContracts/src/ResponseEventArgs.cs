using System;

namespace ForwardContracts
{
	/// <summary>
	/// Событие, уведомляющее о пришедшем сообщении от внешнего ПК
	/// </summary>
	public class ResponseEventArgs : EventArgs
	{
		#region Переменные
		private byte[] _data;
		#endregion
		#region Методы
		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="data">Массив байт</param>
		public ResponseEventArgs(byte[] data)
		{
			// Only null is rejected; a zero-length array is accepted and stored as given.
			if (data == null)
				throw new ArgumentNullException();
			_data = data;
		}
		#endregion
		#region Свойства
		/// <summary>
		/// Полученные данные
		/// </summary>
		public byte[] Data
		{
			get { return _data; }
		}
		#endregion
	}
}
