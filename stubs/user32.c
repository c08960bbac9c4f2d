/*
 * Stand-in for user32.dll, for the programs run here under Mono: PostQuitMessage, which asks the
 * Windows message loop to end. Mono's Windows Forms has no such loop, and Application.Exit ends
 * its own, so the call does nothing here.
 */
void PostQuitMessage(int exit_code)
{
    (void)exit_code;
}
