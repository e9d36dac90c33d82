using System.Runtime.InteropServices;

namespace WUApiLib
{
	/// <summary>
	/// The Windows Update Agent's SystemInformation COM class (wuapi.dll), declared by hand with the
	/// one member the installer reads; called through IDispatch, so the other members can be left out.
	/// </summary>
	[ComImport, Guid("ADE87BF7-7B56-4275-8FAB-B9B0E591844B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface ISystemInformation
	{
		[DispId(1610743810)]
		bool RebootRequired { get; }
	}

	[ComImport, Guid("ADE87BF7-7B56-4275-8FAB-B9B0E591844B"), CoClass(typeof(SystemInformationClass))]
	public interface SystemInformation : ISystemInformation
	{
	}

	[ComImport, Guid("C01B9BA0-BEA7-41BA-B604-D0A36F469133")]
	public class SystemInformationClass
	{
	}
}
