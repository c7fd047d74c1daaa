/* Stand-in for the two kernel32.dll console calls Program.Main makes, for running under Mono
   on a machine without Windows. There is no parent console to attach to, and the standard
   handles are the POSIX descriptors. */

int AttachConsole(int process_id)
{
    (void)process_id;
    return 0;
}

long GetStdHandle(int std_handle)
{
    if (std_handle == -11) return 1;
    if (std_handle == -12) return 2;
    return -1;
}
