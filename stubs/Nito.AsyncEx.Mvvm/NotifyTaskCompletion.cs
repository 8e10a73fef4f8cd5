// Stand-in for NotifyTaskCompletion of Nito.AsyncEx 4 (dropped in 5): a task whose result can be bound, announced when the task ends.
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace Nito.AsyncEx
{
    public interface INotifyTaskCompletion<TResult> : INotifyPropertyChanged
    {
        Task<TResult> Task { get; }
        TResult Result { get; }
        bool IsCompleted { get; }
        bool IsSuccessfullyCompleted { get; }
        string ErrorMessage { get; }
    }

    public static class NotifyTaskCompletion
    {
        public static INotifyTaskCompletion<TResult> Create<TResult>(Task<TResult> task)
        {
            return new NotifyTaskCompletionImplementation<TResult>(task);
        }

        private sealed class NotifyTaskCompletionImplementation<TResult> : INotifyTaskCompletion<TResult>
        {
            public NotifyTaskCompletionImplementation(Task<TResult> task)
            {
                Task = task;
                if (task.IsCompleted) return;
                // Bindings are told on the thread that created the wrapper, where there is one.
                TaskScheduler scheduler = SynchronizationContext.Current == null ? TaskScheduler.Current : TaskScheduler.FromCurrentSynchronizationContext();
                task.ContinueWith(t =>
                {
                    PropertyChangedEventHandler handler = PropertyChanged;
                    if (handler == null) return;
                    handler(this, new PropertyChangedEventArgs(nameof(IsCompleted)));
                    handler(this, new PropertyChangedEventArgs(nameof(IsSuccessfullyCompleted)));
                    handler(this, new PropertyChangedEventArgs(nameof(Result)));
                    handler(this, new PropertyChangedEventArgs(nameof(ErrorMessage)));
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, scheduler);
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public Task<TResult> Task { get; }

            public TResult Result { get { return Task.Status == TaskStatus.RanToCompletion ? Task.Result : default(TResult); } }

            public bool IsCompleted { get { return Task.IsCompleted; } }

            public bool IsSuccessfullyCompleted { get { return Task.Status == TaskStatus.RanToCompletion; } }

            public string ErrorMessage { get { return Task.Exception == null ? null : Task.Exception.GetBaseException().Message; } }
        }
    }
}
