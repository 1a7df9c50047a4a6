// Stand-in for XmlPull (Org.XmlPull.V1): the parser type, named by a constructor the project never calls.
namespace Org.XmlPull.V1
{
    public abstract class XmlPullParser { }
}
