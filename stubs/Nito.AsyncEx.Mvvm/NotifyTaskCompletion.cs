// Stand-in for NotifyTaskCompletion of Nito.AsyncEx 4 (dropped in 5): a task whose result can be bound, announced when the task ends.
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace Nito.AsyncEx
{
    public interface INotifyTaskCompletion<TResult> : INotifyPropertyChanged
    {
        TResult Result { get; }
    }

    public static class NotifyTaskCompletion
    {
        public static INotifyTaskCompletion<TResult> Create<TResult>(Task<TResult> task)
        {
            return new NotifyTaskCompletionImplementation<TResult>(task);
        }

        private sealed class NotifyTaskCompletionImplementation<TResult> : INotifyTaskCompletion<TResult>
        {
            private readonly Task<TResult> task;

            public NotifyTaskCompletionImplementation(Task<TResult> task)
            {
                this.task = task;
                if (task.IsCompleted) return;
                // Bindings are told on the thread that created the wrapper, where there is one.
                TaskScheduler scheduler = SynchronizationContext.Current == null ? TaskScheduler.Current : TaskScheduler.FromCurrentSynchronizationContext();
                task.ContinueWith(t => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Result))),
                    CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, scheduler);
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public TResult Result { get { return task.Status == TaskStatus.RanToCompletion ? task.Result : default(TResult); } }
        }
    }
}
