using System;

namespace ForwardContracts
{
	/// <summary>
	/// Событие, уведомляющее об ошибке
	/// </summary>
	public class PosErrorEventArgs : EventArgs
	{
		#region Переменные
		/// <summary>
		/// Protected so derived error types can set it; the constructor accepts null, so Data may
		/// be null.
		/// </summary>
		protected Exception _exception;
		#endregion

		#region Методы

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="exception">Ошибка</param>
		public PosErrorEventArgs(Exception exception)
		{
			_exception = exception;
		}
		#endregion

		#region Свойства

		/// <summary>
		/// Данные
		/// </summary>
		public Exception Data
		{
			get { return _exception; }
		}
		#endregion
	}
}
