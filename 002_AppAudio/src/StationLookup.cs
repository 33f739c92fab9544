using System;
using System.Threading.Tasks;

namespace Automation {
    internal static class StationLookup {
        public static Task<StationInfo> FetchCurrent() { throw new NotImplementedException(); }
        public static string LastStatus() { throw new NotImplementedException(); }
    }
}
