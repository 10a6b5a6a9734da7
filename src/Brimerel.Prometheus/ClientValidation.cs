/*
 * Exposes a fixed validation string through a read-only static property.
 */
namespace Brimerel.Prometheus
{
   internal static class ClientValidation
   {
      public static string Validation
      {
         get
         {
            return "CLIENT_VALIDATION_PLACEHOLDER";
         }
      }
   }
}
