/*
 * Lets a caller stop waiting for a task when a token is canceled, without stopping the task
 * itself: the returned task either mirrors the original or ends canceled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.ConfigManagement.Extensions
{
   internal static class TaskExtensions
   {
      public static Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
      {
         if (task == null)
         {
            throw new ArgumentNullException(nameof(task));
         }

         // A token that can never be canceled, or a task that has already finished, needs no
         // wrapper, so the original task is returned unchanged.
         if (!cancellationToken.CanBeCanceled || task.IsCompleted)
         {
            return task;
         }

         // Fast path if already canceled
         if (cancellationToken.IsCancellationRequested)
         {
            return Task.FromCanceled<T>(cancellationToken);
         }

         return WithCancellationReal(task, cancellationToken);
      }

      private static async Task<T> WithCancellationReal<T>(
         Task<T> task, CancellationToken cancellationToken)
      {
         // The sentinel completes when the token fires; if it wins the race,
         // ThrowIfCancellationRequested raises OperationCanceledException, otherwise the original
         // task's result or exception comes through the final await.
         var sentinel = new TaskCompletionSource<bool>();
         using (CancellationTokenRegistration registration = cancellationToken.Register(
            (s) => ((TaskCompletionSource<bool>)s).TrySetResult(true), sentinel))
         {
            if (task != await Task.WhenAny(task, sentinel.Task).ConfigureAwait(false))
            {
               cancellationToken.ThrowIfCancellationRequested();
            }
         }

         return await task.ConfigureAwait(false);
      }
   }
}
