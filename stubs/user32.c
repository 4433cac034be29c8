/* Stand-in for the Windows user32.dll, used only when running under Mono on Linux.
   pickScreenColor calls SetProcessDPIAware first; on X11 there is nothing to do, so it reports success.
   Build: gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c, then run with LD_LIBRARY_PATH=stubs. */
int SetProcessDPIAware(void) { return 1; }
