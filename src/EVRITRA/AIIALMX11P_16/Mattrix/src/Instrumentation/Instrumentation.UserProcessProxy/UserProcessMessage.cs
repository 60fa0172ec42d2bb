/*
 * Carries one named text message from the user process to consumers.
 */
namespace Torritix.GalveVex.Plugins.UserProcessProxy
{
    public class UserProcessMessage
    {
        public string Name { get; set; }
        public string Message { get; set; }
    }
}
