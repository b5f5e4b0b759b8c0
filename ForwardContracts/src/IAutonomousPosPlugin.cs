using System;

namespace ForwardContracts
{
	/// <summary>
	/// Adds its own lifecycle to the base contract: Setup, then Start, then Stop, with Dispose from
	/// IDisposable.
	/// </summary>
	public interface IAutonomousPosPlugin : IBasePosPlugin, IDisposable
	{
		#region События
		/// <summary>
		/// Событие - подключено
		/// </summary>
		event EventHandler OnConnected;
		/// <summary>
		/// Событие - отключено
		/// </summary>
		event EventHandler OnDisconnected;
		/// <summary>
		/// Событие - процедура ответила
		/// </summary>
		event EventHandler<DataReadyEventArgs> OnDataReady;
		#endregion

		#region Методы
		/// <summary>
		/// Запуск
		/// </summary>
		/// <param name="settings">Строка настроек или пусто</param>
		void Setup(string settings);
		/// <summary>
		/// Функция соединения
		/// </summary>
		/// <returns>Возвращает true, если соединение установлено, иначе - false</returns>
		bool Start();
		/// <summary>
		/// Функция "Отключения"
		/// </summary>
		void Stop();
		#endregion
	}
}
