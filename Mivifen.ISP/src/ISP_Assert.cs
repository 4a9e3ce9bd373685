/*
 * Routes failed assertions to MPI.Unsafe.ISP_Assert when that method exists in an already loaded
 * MPI assembly, and otherwise to Debug.Assert. The static constructor looks it up once; Assert
 * reads the result on each call.
 */
using System;

namespace Mivifen
{
    namespace ISP
    {
        public static class ISP_Assert
        {
            private static System.Reflection.MethodInfo assertMethod = null;
            private static readonly string MPI_NET_FULLNAME = "MPI, Version=1.1.0.0, Culture=neutral, PublicKeyToken=29b4a045737654fe";

            /// <summary>
            /// Runs once before first use, so an MPI assembly loaded after that point is never
            /// detected.
            /// </summary>
            static ISP_Assert()
            {
                //this code search for MPI.NET

                foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Needs an exact full-name match; with no match, ISPLoaded stays false.
                    if (assembly.FullName == MPI_NET_FULLNAME)
                    {
                        if (assembly.GetModule("MPI.dll").GetType("MPI.Unsafe").GetMethod("ISP_Assert") != null)
                        {
                            ISPLoaded = true;
                            assertMethod = assembly.GetModule("MPI.dll").GetType("MPI.Unsafe").GetMethod("ISP_Assert");
                        }
                        else
                            ISPLoaded = false;

                        break;
                    }
                }
            }

            private static bool ISPLoaded { get; set; }
            
            public static void Assert(bool assertion)
            {
                if (!assertion)
                {
                    // Only false assertions get here, so the reflected method always receives
                    // false.
                    if (ISPLoaded)
                        assertMethod.Invoke(null, new object[] { assertion });
                    else
                        System.Diagnostics.Debug.Assert(assertion);
                }
            }
        }
    }
}
