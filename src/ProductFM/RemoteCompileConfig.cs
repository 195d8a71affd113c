/*
 * Plain holder for remote compile settings, grouped as toolset and generator options, bank
 * addresses and memory layout, with no behaviour of its own. Fields initialised to "" start empty,
 * while the others start as null, false for bNoinit, or the default COMPILETYPE value.
 */
namespace HttpClient
{
    public class RemoteCompileConfig
    {
        public string toolset = "";
        //generator
        public string ccmAcro;
        public string acmAcro;
        public string interruptvector;
        public string m_incluPath;
        public string memorymodel;
        public string m_externalLib = "";
        public bool bNoinit;
        public COMPILETYPE isARMProject;
        //bank
        public string bankStartAddr = "";
        public string bankEndAddr = "";
        public string useCB = "";
        //mem

        public string memorylayout = "";
        public string segments = "";
        public string romStartAddr = "";
        public string ramStartAddr = "";
        public string romSize = "";
        public string sctfile = "";


    }
}
