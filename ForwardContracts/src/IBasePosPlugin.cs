using System;

namespace ForwardContracts
{
	/// <summary>
	/// Common base for all plugin kinds; errors are reported through OnPosError rather than only
	/// thrown.
	/// </summary>
	public interface IBasePosPlugin
	{
		#region Методы

		/// <summary>
		/// Вернуть тип плагина
		/// </summary>
		/// <returns>Тип плагина</returns>
		string GetPluginType();

		/// <summary>
		/// Вернуть полное описание плагина
		/// </summary>
		/// <returns>Полное описание плагина</returns>
		string GetFullDescription();
		#endregion

		#region События

		/// <summary>
		/// Событие - ошибка
		/// </summary>
		event EventHandler<PosErrorEventArgs> OnPosError;
		#endregion
	}
}
