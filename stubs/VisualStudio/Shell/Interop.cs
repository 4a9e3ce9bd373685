// Stand-in for Visual Studio (host): the service identifiers, the hierarchy and solution
// interfaces and the error helpers of Microsoft.VisualStudio(.Shell.Interop), with the real SDK's
// names and signatures. The implementations live in the stand-in's Solution (Hierarchy below).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using EnvDTE;

namespace Microsoft.VisualStudio
{
    public static partial class VSConstants
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        public const int E_INVALIDARG = unchecked((int)0x80070057);
        public const uint VSITEMID_ROOT = 0xFFFFFFFE;
    }

    public static partial class ErrorHandler
    {
        public static bool Succeeded(int hr) { return hr >= 0; }

        public static bool Failed(int hr) { return hr < 0; }

        public static int ThrowOnFailure(int hr)
        {
            if (Failed(hr))
                Marshal.ThrowExceptionForHR(hr);
            return hr;
        }
    }
}

namespace Microsoft.VisualStudio.Shell.Interop
{
    /// <summary>Service id of the DTE object.</summary>
    public sealed class SDTE { }

    /// <summary>Service id of IVsSolution.</summary>
    public sealed class SVsSolution { }

    /// <summary>Service id of IVsSolutionBuildManager(2).</summary>
    public sealed class SVsSolutionBuildManager { }

    public enum __VSHPROPID
    {
        VSHPROPID_ExtObject = -2027,
    }

    public interface IVsHierarchy
    {
        int GetProperty(uint itemid, int propid, out object pvar);
    }

    public interface IVsSolution
    {
        int GetProjectOfUniqueName(string pszUniqueName, out IVsHierarchy ppHierarchy);
    }

    public interface IVsSolutionBuildManager2
    {
        int CalculateProjectDependencies();

        int GetProjectDependencies(IVsHierarchy pHier, uint celt, IVsHierarchy[] rgpHier, uint[] pcActual);
    }

    /// <summary>
    /// The stand-in's hierarchy of one project: its root answers VSHPROPID_ExtObject (the
    /// automation Project).
    /// </summary>
    public partial class Hierarchy : IVsHierarchy
    {
        public Hierarchy(Project project) { Project = project; }

        public Project Project { get; private set; }

        public int GetProperty(uint itemid, int propid, out object pvar)
        {
            pvar = null;
            if (itemid != VSConstants.VSITEMID_ROOT)
                return VSConstants.E_INVALIDARG;
            if (propid == (int)__VSHPROPID.VSHPROPID_ExtObject)
                pvar = Project;
            else
                return VSConstants.E_INVALIDARG;
            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// The stand-in's solution service and solution build manager, both over the DTE's open
    /// solution: a project's dependencies are the ones its entry in the solution file names.
    /// </summary>
    public partial class SolutionService : IVsSolution, IVsSolutionBuildManager2
    {
        private readonly EnvDTE80.DTE2 _dte;

        public SolutionService(EnvDTE80.DTE2 dte) { _dte = dte; }

        public int GetProjectOfUniqueName(string pszUniqueName, out IVsHierarchy ppHierarchy)
        {
            Project project = _dte.Solution.FindProject(pszUniqueName);
            ppHierarchy = project == null ? null : project.Hierarchy;
            return project == null ? VSConstants.E_INVALIDARG : VSConstants.S_OK;
        }

        public int CalculateProjectDependencies() { return VSConstants.S_OK; }

        public int GetProjectDependencies(IVsHierarchy pHier, uint celt, IVsHierarchy[] rgpHier, uint[] pcActual)
        {
            Hierarchy hierarchy = pHier as Hierarchy;
            if (hierarchy == null)
                return VSConstants.E_INVALIDARG;
            List<Project> dependencies = hierarchy.Project.Dependencies;
            if (pcActual != null && pcActual.Length > 0)
                pcActual[0] = (uint)dependencies.Count;
            if (celt == 0 || rgpHier == null)
                return VSConstants.S_OK;
            int count = (int)Math.Min(celt, (uint)dependencies.Count);
            for (int i = 0; i < count; i++)
                rgpHier[i] = dependencies[i].Hierarchy;
            if (pcActual != null && pcActual.Length > 0)
                pcActual[0] = (uint)count;
            return count < dependencies.Count ? VSConstants.S_FALSE : VSConstants.S_OK;
        }
    }
}
