/*
 * Carries a status code, a message and an untyped payload object.
 */
namespace Pridevio.Security
{
    public class ERet
    {
        public string Code { get; set; }

        public string Message { get; set; }

        public object Result { get; set; }
    }
}
