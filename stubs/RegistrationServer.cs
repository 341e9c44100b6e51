// Stands in for the registration server, which accepts no key.
namespace SpindleSSMSAddInCore
{
    internal static class RegistrationServer
    {
        public static bool Register(string name, string key) => false;
    }
}
