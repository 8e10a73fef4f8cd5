using System;
using System.Runtime.InteropServices;

/// <summary>
/// Win32 job object calls used by JobObject.
/// </summary>
internal static class NativeMethods
{
	[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
	internal static extern IntPtr CreateJobObject(IntPtr jobAttributes, string name);

	[DllImport("kernel32.dll", SetLastError = true)]
	internal static extern bool SetInformationJobObject(IntPtr job, JobObjectInfoClass infoClass, IntPtr info, uint length);

	[DllImport("kernel32.dll", SetLastError = true)]
	internal static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

	[DllImport("kernel32.dll", SetLastError = true)]
	internal static extern bool CloseHandle(IntPtr handle);

	internal enum JobObjectInfoClass
	{
		JobObjectExtendedLimitInformation = 9
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct JobBasicLimitInfo
	{
		public long PerProcessUserTimeLimit;
		public long PerJobUserTimeLimit;
		public uint LimitFlags;
		public UIntPtr MinimumWorkingSetSize;
		public UIntPtr MaximumWorkingSetSize;
		public uint ActiveProcessLimit;
		public UIntPtr Affinity;
		public uint PriorityClass;
		public uint SchedulingClass;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct IoCounters
	{
		public ulong ReadOperationCount;
		public ulong WriteOperationCount;
		public ulong OtherOperationCount;
		public ulong ReadTransferCount;
		public ulong WriteTransferCount;
		public ulong OtherTransferCount;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct JobExtendedLimitInfo
	{
		public JobBasicLimitInfo BasicLimitInformation;
		public IoCounters IoInfo;
		public UIntPtr ProcessMemoryLimit;
		public UIntPtr JobMemoryLimit;
		public UIntPtr PeakProcessMemoryUsed;
		public UIntPtr PeakJobMemoryUsed;
	}
}
