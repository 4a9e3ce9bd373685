/* Stands in for the verifier's header isp.h: the folder the ISP add-on adds to a C++ project's
   include path (Tools > Options > ISP > IspHeaderPath). The stand-in verifier needs nothing from it. */
