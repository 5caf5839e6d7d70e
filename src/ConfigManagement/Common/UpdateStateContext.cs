/*
 * The private constructor leaves Conflict and FromException as the only ways to build one; each
 * sets one pair of properties and leaves the other null, so which pair is set tells the two kinds
 * apart.
 */
using System;

namespace Brarovo.Front.ConfigManagement.Common
{
   /// <summary>
   /// Details sent with a state: a conflict's local configuration and fingerprint, or an error's
   /// type and message.
   /// </summary>
   public sealed class UpdateStateContext
   {
      private UpdateStateContext(object configuration, string fingerprint, string errorType, string errorMessage)
      {
         Configuration = configuration;
         Fingerprint = fingerprint;
         ErrorType = errorType;
         ErrorMessage = errorMessage;
      }

      public object Configuration { get; }

      public string Fingerprint { get; }

      public string ErrorType { get; }

      public string ErrorMessage { get; }

      public static UpdateStateContext Conflict(object configuration, string fingerprint)
         => new UpdateStateContext(configuration, fingerprint, null, null);

      /// <summary>
      /// Uses the runtime type's FullName, so a derived exception names its own type; a null
      /// exception throws here.
      /// </summary>
      public static UpdateStateContext FromException(Exception exception)
         => new UpdateStateContext(null, null, exception.GetType().FullName, exception.Message);
   }
}
