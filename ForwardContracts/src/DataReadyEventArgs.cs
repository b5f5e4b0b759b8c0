using System;
using System.Xml;

namespace ForwardContracts
{
	/// <summary>
	/// Событие, уведомляющее о приходе данных
	/// </summary>
	public class DataReadyEventArgs : EventArgs
	{
		#region Переменные
		private string _key;
		private XmlDocument _xml;
		private string _text;
		#endregion

		#region Методы

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="key">Идентификатор</param>
		/// <param name="xml">Пришедший XML документ</param>
		public DataReadyEventArgs(string key, XmlDocument xml)
		{
			// The key must be non-empty and the document non-null; Text stays null for instances
			// built this way.
			if (string.IsNullOrEmpty(key) || xml == null)
				throw new ArgumentNullException();
			_key = key;
			_xml = xml;
		}

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="key">Идентификатор</param>
		/// <param name="text">Пришедший текст</param>
		public DataReadyEventArgs(string key, string text)
		{
			// An empty string is rejected here as well as null, and XML stays null, so exactly one
			// payload is set.
			if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(text))
				throw new ArgumentNullException();
			_key = key;
			_text = text;
		}
		#endregion

		#region Свойства

		/// <summary>
		/// Идентификатор
		/// </summary>
		public string Key
		{
			get { return _key; }
		}

		/// <summary>
		/// Пришедший XML документ
		/// </summary>
		public XmlDocument XML
		{
			get { return _xml; }
		}

		/// <summary>
		/// Текст
		/// </summary>
		public string Text
		{
			get { return _text; }
		}
		#endregion
	}

}
