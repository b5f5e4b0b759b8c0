namespace ForwardContracts
{
	/// <summary>Класс вспомогательной информации для работы с плагином</summary>
	public class PluginAdditionalInfo
	{
		/// <summary>Наименование терминала, на который отправляется сообщение</summary>
        public string Terminal;
    }
}
