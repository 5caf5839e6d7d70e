/*
 * A contract resolver that swaps converters per type: after the default contract is built, the
 * first converter in Converters that can read the type becomes that contract's converter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Brarovo.Front.ConfigManagement.Json
{
   internal sealed class ConverterOverrideContractResolver : DefaultContractResolver
   {
      public List<JsonConverter> Converters { get; } = new List<JsonConverter>();

      protected override JsonContract CreateContract(Type type)
      {
         JsonContract contract = base.CreateContract(type);
         var converter = Converters.FirstOrDefault(c => c.CanConvert(type) && c.CanRead);
         if (converter != null) 
         {
            contract.Converter = converter;
         }

         return contract;
      }
   }
}
