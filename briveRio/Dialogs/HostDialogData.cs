using System;

namespace briveRio.Dialogs
{
	/// <summary>
	/// A host by IP address and computer name. The settings store the selected host as the fuller
	/// HostData.
	/// </summary>
	[Serializable]
	public sealed class HostDialogData
	{
	   public HostDialogData(string ipAddress, string computerName)
	   {
		   IPAddress = ipAddress;
		   ComputerName = computerName;
	   }

	   public string IPAddress { get; private set; }
	   public string ComputerName { get; private set; }
	}

}
