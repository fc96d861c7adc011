// Stand-in for System.Media (Windows' system sounds), whose package throws
// PlatformNotSupportedException on Linux. Beep.Play() rings the console bell.
namespace System.Media
{
    public static class SystemSounds
    {
        public static SystemSound Beep { get; } = new SystemSound();
    }

    public class SystemSound
    {
        public void Play()
        {
            Console.Beep();
        }
    }
}
