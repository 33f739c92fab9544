/* Stand-in for Windows' kernel32.dll, built as libkernel32.so: only CloseHandle, which has nothing
 * to release here. */
int CloseHandle(void *handle) { (void)handle; return 1; }
