using System;
using System.ServiceModel;

namespace DestinyService.Contracts
{
	public static class DefaultBindings
	{
		/// <summary>
		/// Creates the default binding.
		/// </summary>
		/// <returns></returns>
		public static NetTcpBinding CreateNetTcpBinding()
		{
			// The 15 minutes apply to both sends and receives on this binding.
			TimeSpan timeout = new TimeSpan(0, 15, 0); // 15 Minutes
			NetTcpBinding binding = new NetTcpBinding(SecurityMode.None)
			{
				//Set timeout time 15minutes
				ReceiveTimeout = timeout,
				SendTimeout = timeout
			};
			// Incoming messages larger than this many bytes are rejected; the WCF default is only
			// 65536.
			binding.MaxReceivedMessageSize = 84629660L;
			return binding;
		}
	}
}
