/*
 * Turns a named media or volume action into a press and release of a Windows virtual key.
 * volume_set has no key of its own, so it is built from repeated volume-down and volume-up
 * presses.
 */
using System.Runtime.InteropServices;
using ConnectCompanion.Core.Server;

namespace ConnectCompanion.Core.Macro;

/// <summary>미디어·음량 매크로: 해당 미디어 키를 눌렀다 뗍니다(user32 keybd_event).</summary>
public static class MacroExecutor
{
    [DllImport("user32.dll")] static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo);

    const uint KEYEVENTF_KEYUP = 0x0002;
    const byte VK_VOLUME_MUTE = 0xAD;
    const byte VK_VOLUME_DOWN = 0xAE;
    const byte VK_VOLUME_UP = 0xAF;

    static readonly Dictionary<string, byte> Keys = new()
    {
        ["volume_up"] = VK_VOLUME_UP,
        ["volume_down"] = VK_VOLUME_DOWN,
        ["mute"] = VK_VOLUME_MUTE,
        ["play_pause"] = 0xB3,   // VK_MEDIA_PLAY_PAUSE
        ["next"] = 0xB0,         // VK_MEDIA_NEXT_TRACK
        ["previous"] = 0xB1      // VK_MEDIA_PREV_TRACK
    };

    public static (bool Ok, string? Error) Execute(string action, int? amount)
    {
        try
        {
            if (action == "volume_set")
            {
                // A null amount also fails this pattern, so it returns bad_amount.
                if (amount is not (>= 0 and <= 100)) return (false, "bad_amount");
                // 0까지 내린 뒤 올립니다 — Windows는 한 번에 2%씩 움직입니다.
                for (int i = 0; i < 50; i++) Press(VK_VOLUME_DOWN);
                // Odd targets round down: an amount of 37 gives 18 up presses, which is about 36%.
                // The 50 down presses before this cover the whole 0–100 range, so the result does
                // not depend on the starting volume.
                for (int i = 0; i < amount / 2; i++) Press(VK_VOLUME_UP);
                return (true, null);
            }
            if (!Keys.TryGetValue(action, out var vk)) return (false, "unknown_action");
            Press(vk);
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ErrorCodes.Describe(ex));
        }
    }

    static void Press(byte vk)
    {
        // A press is two events, down then up; without the key-up event the key stays held.
        keybd_event(vk, 0, 0, 0);
        keybd_event(vk, 0, KEYEVENTF_KEYUP, 0);
    }
}
