// Stand-in for the XBRL processor's taxonomy loader (WMM.Tapioca.Loader): one per program, handed to
// the resolver and the checks. The stand-in's resolver and checks keep nothing in it.
namespace WMM.Tapioca
{
    public class Loader
    {
        private static readonly Loader instance = new Loader();

        private Loader()
        {
        }

        public static Loader GetInstance()
        {
            return instance;
        }
    }
}
