// Stand-in for the WinRT Windows.ApplicationModel types: the program's start-with-Windows task, kept as a value under the user's Run key.
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Windows.ApplicationModel
{
    public enum StartupTaskState
    {
        Disabled,
        DisabledByUser,
        Enabled
    }

    public sealed class StartupTask
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        // Where Windows notes start entries the user has turned off; a first byte of 3 means off.
        private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

        private readonly string taskId;

        private StartupTask(string taskId)
        {
            this.taskId = taskId;
            State = ReadState();
        }

        public StartupTaskState State { get; private set; }

        public static Task<StartupTask> GetAsync(string taskId)
        {
            return Task.FromResult(new StartupTask(taskId));
        }

        public void Disable()
        {
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                run.DeleteValue(taskId, false);
            }
            State = StartupTaskState.Disabled;
        }

        /// <summary>Enables the task unless the user has turned it off in Windows.</summary>
        public Task<StartupTaskState> RequestEnableAsync()
        {
            State = ReadState();
            if (State == StartupTaskState.Disabled)
            {
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    run.SetValue(taskId, "\"" + (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location + "\"");
                }
                State = StartupTaskState.Enabled;
            }
            return Task.FromResult(State);
        }

        private StartupTaskState ReadState()
        {
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                if (run?.GetValue(taskId) == null) return StartupTaskState.Disabled;
            }
            using (RegistryKey approved = Registry.CurrentUser.OpenSubKey(ApprovedKey))
            {
                byte[] flags = approved?.GetValue(taskId) as byte[];
                return flags != null && flags.Length > 0 && flags[0] == 3 ? StartupTaskState.DisabledByUser : StartupTaskState.Enabled;
            }
        }
    }
}
