/*
 * Email plus integer token pair; unlike its siblings, not marked Serializable.
 */
namespace DorvaRa.API.Internal
{
    internal class EmailConfirmationRequest
    {
        public string email = null;
        public int token = 0; 
    }
}
