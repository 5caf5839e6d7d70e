using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Brarovo.Front.ConfigManagement
{
    /// <summary>
    /// Represents Lazy that can be awaited.
    /// </summary>
    public class AsyncLazy<T> : Lazy<Task<T>>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncLazy{T}"/> class
        /// by using the specified asynchronous delegate.
        /// </summary>
        /// <param name="valueFactory">Delegate to invoke to produce the lazily-initialized value when an attempt is made to retrieve <see cref="AsyncLazy{T}.Value"/> without it being previously initialized.</param>
        public AsyncLazy(Func<T> valueFactory)
            : base(() => Task.Factory.StartNew(valueFactory))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncLazy{T}"/> class
        /// by using the specified delegate that creates a task.
        /// </summary>
        /// <param name="taskFactory">Delegate that creates a task to invoke to produce the lazily-initialized value when an attempt is made to retrieve <see cref="AsyncLazy{T}.Value"/> without it being previously initialized.</param>
        public AsyncLazy(Func<Task<T>> taskFactory)
            : base(() => Task.Factory.StartNew(taskFactory).Unwrap())
        {
        }

        /// <summary>
        /// Returns awaiter for the task. Allows for AsyncLazy to be awaited.
        /// This method is called implicitly by compiler when trying to await the instance.
        /// </summary>
        public TaskAwaiter<T> GetAwaiter()
        {
            // The first await starts the factory. Later awaits get the same cached task, so a
            // faulted or canceled result is returned again, never retried.
            return Value.GetAwaiter();
        }
    }
}
