using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;

    /// <summary>
    /// This class is for creating a job object
    /// </summary>
    public sealed class JobObject : IDisposable
    {
        IntPtr _jobObject;
        bool _disposed;

        /// <summary>
        /// Create instance a <see cref="JobObject"/> class 
        /// </summary>
        public JobObject()
        {
            _jobObject = NativeMethods.CreateJobObject(IntPtr.Zero, null);
            NativeMethods.JobBasicLimitInfo limits = new NativeMethods.JobBasicLimitInfo();
            // This flag is honoured only through the extended limit structure, which is why
            // JobExtendedLimitInfo wraps the basic limits.
            limits.LimitFlags = 0x2000;  // this will kill the processes contained by the pointer in this instance when it is disposed
            NativeMethods.JobExtendedLimitInfo info = new NativeMethods.JobExtendedLimitInfo { BasicLimitInformation = limits };
            // The length must match the marshalled extended structure, or SetInformationJobObject
            // fails.
            int length = Marshal.SizeOf(typeof(NativeMethods.JobExtendedLimitInfo));
            var infoPtr = Marshal.AllocHGlobal(length);
            Marshal.StructureToPtr(info, infoPtr, false);
            try
            {
                if (!NativeMethods.SetInformationJobObject(_jobObject, NativeMethods.JobObjectInfoClass.JobObjectExtendedLimitInformation, infoPtr, (uint)length))
                    throw new Exception(string.Format("SetInformationJobObject failed, Win32 error: {0}", Marshal.GetLastWin32Error()));
            }
            finally
            {
                Marshal.FreeHGlobal(infoPtr);
            }
        }

        /// <summary>
        /// This will call Dispose (true) 
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closing the last handle to the job ends every assigned process. The flag keeps a second
        /// call from closing the zeroed handle.
        /// </summary>
        void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            NativeMethods.CloseHandle(_jobObject);
            _jobObject = IntPtr.Zero;
            _disposed = true;
        }

        /// <summary>
        /// This will contain the process identified
        /// </summary>
        /// <param name="processId">The process id</param>
        public bool AssignProcessById(int processId)
        {
            // GetProcessById throws ArgumentException when no process has that id.
            using (Process process = Process.GetProcessById(processId))
            {
                return AssignProcessHandle(process.Handle);
            }
        }

        /// <summary>
        /// This will add the process to the job pointer
        /// </summary>
        /// <param name="handle">The pointer containing the process object</param>
        public bool AssignProcessHandle(IntPtr handle)
        {
            // False means the process was not added and will not end with the job.
            return NativeMethods.AssignProcessToJobObject(_jobObject, handle);
        }
    }
