using System;
using System.Collections.Generic;
using System.ServiceModel;
using Brivonix.Data;
using Brivonix.Utils;

namespace Brivonix.Service
{
	/// <summary>
	/// LauncherHub Connector-Side Service Interfaces
	/// </summary>
	#region LauncherHub Connector-Side Service Interfaces
	/// <summary>
	/// Interface from client to a hub method for reporting data processing completion.
	/// </summary>
	[ServiceContract]
	public interface IDataClient
	{
		/// <summary>
		/// One-off method to connect process and LH service.
		///	Due to some IPC security stuffs, the processes have to open their own connections.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void ProcessStarting(string appName);

		/// <summary>
		/// All one-way operations here return as soon as the message is sent. A service-side
		/// failure is not reported back to the caller.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void ProcessComplete(string appName);

		[OperationContract(IsOneWay = true)]
		void ProgressPercentage(string appName, float p);

		[OperationContract(IsOneWay = true)]
		void ProgressEstimate(string appName, TimeSpan remaining);

		/// <summary>
		/// Kept so older delivery runtimes that send string error codes can still connect.
		/// </summary>
		[Obsolete("1.0.XX delivery runtimes connect to this.")]
		[OperationContract(IsOneWay = true)]
		void Error(bool fatal, string appId, string errorCode, string descrition, params string[] args);

		/// <summary>
		/// A params array is sent as a plain array over the wire. Callers pass null or empty when
		/// there are no arguments.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void ReportError(bool fatal, string appId, ErrorCode errorCode, string description, params string[] args);

		[OperationContract(IsOneWay = true)]
		void ClearError();
	}

	/// <summary>
	/// Provides 'smart' torrent processes besides just launching the service.
	/// </summary>
	[ServiceContract]
	public interface ITorrentHandler
	{
		/// <summary>
		/// Two-way, so the caller blocks until the service has handled it, unlike Start and Stop.
		/// </summary>
		[OperationContract]
		void Connect(); // Prime the service

		[OperationContract(IsOneWay=true)]
		void Start();

		[OperationContract(IsOneWay=true)]
		void Stop();
	}

	/// <summary>
	/// Communicates with the service about launcher mode.
	/// Turns errors into user messages.
	/// </summary>
	[ServiceContract]
	public interface ILauncherComms
	{
		/// <summary>
		/// The only two-way operation here. The caller waits for the service's bool reply.
		/// </summary>
		[OperationContract]
		bool Started(string appId);

		[OperationContract(IsOneWay = true)]
		void Launched(string appId, string userAuthToken);

		[OperationContract(IsOneWay = true)]
		void Finished(string appId);

		[OperationContract(IsOneWay = true)]
		void LauncherError(string title, string description);

		/// <summary>
		/// This takes the Hooking ErrorCode type, which is different from the ErrorCode used in
		/// IDataClient.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void LauncherErrorCode(Brivonix.Hooking.ErrorCode errorCode);
	}

	[ServiceContract]
	public interface ICommands
	{
		/// <summary>
		/// Every ICommands operation is two-way, so each call blocks until the service answers.
		/// </summary>
		[OperationContract]
		IEnumerable<string> List();

		[OperationContract]
		TitleInfo TitleInfo(string appId);

		[OperationContract]
		void TitleUpdate(string appId);

		[OperationContract]
		void TrayRestart();

		[OperationContract]
		void TrayOpen();

		[OperationContract]
		void ShowInstallerError(ErrorCode errorCode, string appId, string description, params string[] args);

		[OperationContract]
		void ShowLauncherError(Brivonix.Hooking.ErrorCode errorCode, string appId);
	}

	[ServiceContract]
	public interface IDelayedResult
	{
		/// <summary>
		/// The value is an object, so its runtime type must be one the serializer knows on both
		/// ends, or the post fails.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void Post(string token, object value);
	}
	#endregion
}
