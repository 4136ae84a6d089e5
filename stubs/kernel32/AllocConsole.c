/*
 * A stand-in for kernel32's AllocConsole where there is no Windows: a process started from a
 * terminal already has its console, so there is nothing to allocate. It returns TRUE.
 * The server's build compiles it into kernel32.dll.so beside the program, where .NET finds it.
 */
int AllocConsole(void)
{
    return 1;
}
