using System.Collections.Generic;

namespace ForwardContracts
{
	/// <summary>
	/// Synchronous variant: results come back through the ref list and the returned IReturnType,
	/// not through events.
	/// </summary>
	public interface IPosPlugin : IBasePosPlugin
	{
		#region Методы

		/// <summary>
		/// Перобразование входных данных
		/// </summary>
		/// <param name="in_Val">Входные данные</param>
		/// <param name="out_Val">Выходные данные</param>
		/// <returns>Возвращает значение интерфейса IReturnType, иначе вызывает ошибку</returns>
		IReturnType Translate(object in_Val, ref List<KeyValuePair<string, object>> out_Val);
		#endregion
	}
}
