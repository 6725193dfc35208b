/*
 * Serializable exception that carries only a message text.
 */
namespace CaldeNex
{
    [System.Serializable]
    public class ProvImportoException : System.Exception
    {
        public ProvImportoException(string Message) : base(Message) { }
    }
}
