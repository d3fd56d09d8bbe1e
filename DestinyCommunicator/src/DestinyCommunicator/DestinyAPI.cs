using Selvera.Destiny.ServiceModel;
using System;
using System.Linq;
using DestinyService.Contracts;
using System.ServiceModel;
using DestinyService;
using System.IO;

namespace DestinyCommunicator
{
	public class DestinyAPI
	{
		/// <summary>
		/// Item1 is false and Item2 null when no device is found or the selection dialog is not
		/// confirmed.
		/// </summary>
		public static Tuple<bool, DestinyCommunicator> CreateCommunicator()
		{
			//select target who will connect to.
			EndpointAddress address = SelectInstrument();
			if (address == null)
			{
				return new Tuple<Boolean, DestinyCommunicator>(false, null);
			}
			return new Tuple<Boolean, DestinyCommunicator>(true, new DestinyCommunicator(address));
		}
		public static Tuple<bool, DestinyCommunicator> CreateCommunicator(string URI)
		{
			EndpointAddress address = null;
			if (URI != null)
				address = new EndpointAddress(new Uri(URI.ToString())); //create the address

			// A null URI falls back to the dialog; a malformed non-null URI throws from the Uri
			// constructor instead.
			if (address == null)//if unavailable, select it.
				return CreateCommunicator();
			//new if the address is passed and use it.
			return new Tuple<Boolean, DestinyCommunicator>(true, new DestinyCommunicator(address));
		}

		public static Tuple<bool, DestinyCommunicator> CreateCommunicator2(string serial)
		{
			EndpointAddress address = null;
			var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			var settingFolder = Path.Combine(appData, "Destiny");
			var csv = Path.Combine(settingFolder, "Destiny.SerialAddress.csv");
			// A missing file returns false at once and never opens the selection dialog.
			if (!File.Exists(csv))
				return new Tuple<bool, DestinyCommunicator>(false, null);

			var lines = File.ReadAllLines(csv);
			foreach (var line in lines)
			{
				if (!line.Contains("," + serial))
					continue;
				// The serial must end the line. For serial "A12", a line of length 20 needs ",A12"
				// at index 16, so a line ending ",A123" is skipped.
				if (line.LastIndexOf("," + serial) != line.Length - serial.Length - 1)
					continue;

				var items = line.Split(',');
				var URI = items[0];
				// Lines whose first field is not net.tcp are skipped, and the scan goes on to
				// later lines.
				if (URI.StartsWith("net.tcp"))
				{
					address = new EndpointAddress(new Uri(URI)); //create the address
					return new Tuple<Boolean, DestinyCommunicator>(true, new DestinyCommunicator(address));
				}
			}

			return new Tuple<Boolean, DestinyCommunicator>(false, null);
		}

		/// <summary>
		///  create device instance selector window,and then user can select device which will
		///  connect it.
		/// </summary>
		/// <returns>the endpoint address of device which will connect to.
		///     if not found that any device or user not select any device
		///     will return null </returns>
		private static EndpointAddress SelectInstrument()
		{
			try
			{
				SelectDevice srd = new SelectDevice();
				Boolean? result = srd.ShowDialog();
				if (result == true)
				{
					return srd.Result;
				}
				else
				{
					return null;
				}
			}
			catch(Exception)
			{
				throw;
			}
		}

	}
}
