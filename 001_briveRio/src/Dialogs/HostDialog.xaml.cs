using System;

namespace briveRio.Dialogs
{
	/// <summary>
	/// Stored inside the serialized settings as the selected host, so it has to stay serializable.
	/// </summary>
	[Serializable]
	public sealed class HostData
	{
	   public HostData(string ipAddress, string computerName)
	   {
		   IPAddress = ipAddress;
		   ComputerName = computerName;
	   }

	   public string IPAddress { get; private set; }
	   public string ComputerName { get; private set; }
	}

}
