/*
 * An enum with a single member, which is therefore also its default value.
 */
namespace BrabeTro
{
    public enum Server
    {
        Bradaza
    }
}
