/*
 * Declares an empty public class TrackUtils with no members.
 */
namespace Kingdee.K3.SCM.App.Track
{
    public class TrackUtils
    {
    }
}
