using System;

namespace ForwardContracts
{
	/// <summary>
	/// Asynchronous variant: ProcessData returns nothing, so results arrive only through
	/// OnDataReady and OnResponse.
	/// </summary>
	public interface IPosPlugin2 : IBasePosPlugin
	{
		#region Методы

		/// <summary>
		/// Отправка данных на обработку
		/// </summary>
		/// <param name="data">Входные данные</param>
		/// <param name="info">Необходимая вспомогательная информация для работы с плагином</param>
		void ProcessData(Byte[] data,PluginAdditionalInfo info);

		#endregion

		#region События

		/// <summary>
		/// Событие - данные обработаны
		/// </summary>
		event EventHandler<DataReadyEventArgs> OnDataReady;

		/// <summary>
		/// Событие - данные пришли
		/// </summary>
		event EventHandler<ResponseEventArgs> OnResponse;
		#endregion
	}
}
