// Stand-in for Splatform's PlatformUserID: a player's id on a platform (no platforms here: only the empty id).
namespace Splatform
{
    public struct PlatformUserID
    {
    }
}
