using System;
using System.ServiceModel;
using System.Diagnostics.Contracts;
using Brivonix.Utils;

namespace Brivonix.Service
{
	#region LauncherHub Connector-Side Service Interfaces
	/// <summary>
	/// Interface from client to a hub method for reporting data processing completion.
	/// </summary>
	[ServiceContract]
	public interface IDataDelivery
	{
		/// <summary>
		/// Two-way: the caller waits until the service has processed the request.
		/// </summary>
		[OperationContract]
		void ProcessApp(string appName);

		[OperationContract]
		void ConnectDataClient();
	}

	/// <summary>
	/// Launcher Connector-side handler to allow tray to know properties of a given UI control.
	/// </summary>
	[ServiceContract]
	public interface IUIControl
	{
		/// <summary>
		/// Two-way callbacks make the hub wait for the client's answer.
		/// </summary>
		[OperationContract]
		bool Active();

		[OperationContract]
		TimeSpan IdleTime();

		[OperationContract(IsOneWay = true)]
		void Restart();

		[OperationContract(IsOneWay = true)]
		void Launch(string appId, Arch arch, string authToken);

		[OperationContract(IsOneWay = true)]
		void InstallComplete(string appId, bool success);

		[OperationContract(IsOneWay = true)]
		void ShowStore();

		/// <summary>
		/// The token identifies the request. The answer is expected back through the IDelayedResult
		/// endpoint.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void SelectDirectory(string token);

		[OperationContract(IsOneWay = true)]
		void OpenLoginUI(string token);

		/// <summary>
		/// The returned settings are sent back as a HubSettings data contract.
		/// </summary>
		[OperationContract]
		HubSettings FetchSettings();
	}

	[ServiceContract(CallbackContract = typeof(IUIControl))]
	public interface IUIConnect
	{
		/// <summary>
		/// One-way, so registering the callback does not confirm that the hub accepted it.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void ConnectUIControl();
	}
	#endregion
}
