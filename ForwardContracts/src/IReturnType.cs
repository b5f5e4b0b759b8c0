using System;

namespace ForwardContracts
{
	/// <summary>
	/// Result is a signed 64-bit code; the other members carry error details in untyped objects.
	/// </summary>
	public interface IReturnType
	{
		#region Методы

		/// <summary>
		/// Функция результата выполнения
		/// </summary>
		/// <returns>Код результата выполнения</returns>
		Int64 Result();

		/// <summary>
		/// Функция возвращает текст ошибки в случае неудачного выполнения плагина
		/// </summary>
		/// <returns>Ошибка</returns>
		string GetMessageError();

		/// <summary>
		/// Функция возвращает данные для pOs-a
		/// </summary>
		/// <returns>Хеш</returns>
		object GetErrorForPos();

		/// <summary>
		/// Функция возвращает данные ошибки выполнения
		/// </summary>
		/// <returns>Возвращает объект, в котором сериализованны данные ошибки</returns>
		object GetErrorData();
		#endregion
	}
}
