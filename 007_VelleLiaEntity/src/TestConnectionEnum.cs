/*
 * Kinds of connection test, numbered 0 to 2; GprsTest is the default.
 */
namespace VelleLia.Entity
{
    public enum TestConnectionEnum
    {
        GprsTest = 0,
        ConnectServer = 1,
        Ping = 2
    }
}
