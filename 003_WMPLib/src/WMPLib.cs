/*
 * Declares partial COM interface views of media player automation objects, with each member bound
 * to a dispatch ID so calls go through COM. They cover playback control and seek position, error
 * lookup, media duration and a mode switch.
 */
using System;
using System.Runtime.InteropServices;

namespace WMPLib
{
	/// <summary>
	/// Through TypeIdentifier and the Guid, this partial view counts as the same type as the full
	/// interface.
	/// </summary>
	[ComImport]
	[Guid("74C09E02-F828-11D2-A74B-00A0C905F36E")]
	[TypeIdentifier]
	public interface IWMPControls
	{
		[DispId(51)]
		void play();

		[DispId(52)]
		void stop();

		[DispId(53)]
		void pause();

		/// <summary>
		/// The getter and setter share dispatch ID 56.
		/// </summary>
		double currentPosition
		{
			[DispId(56)]
			get;
			[DispId(56)]
			[param: In]
			set;
		}
	}

	[ComImport]
	[TypeIdentifier]
	[Guid("A12DCF7D-14AB-4C1B-A8CD-63909F06025B")]
	public interface IWMPError
	{
		IWMPErrorItem this[[In] int dwIndex]
		{
			// The error item comes back marshaled as a COM interface.
			[DispId(853)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
	}

	[ComImport]
	[TypeIdentifier]
	[Guid("3614C646-3B3B-4DE7-A81E-930E3F2127B3")]
	public interface IWMPErrorItem
	{
		string errorDescription
		{
			[DispId(902)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}
	}

	[ComImport]
	[Guid("94D55E95-3FAC-11D3-B155-00C04F79FAA6")]
	[TypeIdentifier]
	public interface IWMPMedia
	{
		double duration
		{
			[DispId(757)]
			get;
		}
	}

	[ComImport]
	[TypeIdentifier]
	[Guid("9104D1AB-80C9-4FED-ABF0-2E6417A6DF14")]
	public interface IWMPSettings
	{
		[DispId(111)]
		void setMode([In][MarshalAs(UnmanagedType.BStr)] string bstrMode, [In] bool varfMode);
	}
}
