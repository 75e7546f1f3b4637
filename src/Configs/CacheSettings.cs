/*
 * Declares an empty settings class that has no members and holds no values.
 */
namespace GALREVAN.Framework.Cache.Configs
{
    public class CacheSettings
    {
    }
}
