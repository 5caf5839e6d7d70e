/*
 * A Json.NET creation converter whose instances come from a supplied delegate, so deserialization
 * can fill a subtype wherever T is expected.
 */
using System;
using Newtonsoft.Json.Converters;

namespace Brarovo.Front.ConfigManagement.Json
{
   public class DelegatedCreationConverter<T> : CustomCreationConverter<T>
   {
      private readonly Func<T> factory;

      public DelegatedCreationConverter(Func<T> factory)
      {
         this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
      }

      public override T Create(Type objectType)
      {
         return factory.Invoke();
      }
   }
}
