using UnityEngine;
using UnityEngine.InputSystem;

namespace KeelToOrbit
{
    /// <summary>
    /// Klawiatura (dostępność): strzałki przesuwają widok, z Ctrl albo Shift
    /// te same strzałki obracają. Gdy gracz pisze w polu albo okno jest otwarte,
    /// grę zostawiamy w spokoju.
    /// </summary>
    public static class KeyNav
    {
        public const float PanSpeed = 600;
        public const float YawSpeed = 60;
        public const float PitchSpeed = 40;

        static Vector2 fakePan, fakeTurn;
        static float fakeUntil;

        // Scenariusz demo: wektory wychylenia zamiast przyciśnięć klawiszy.
        // Wygasa sam; przebija istniejący warunek wejścia.
        public static (Vector2 pan, Vector2 turn) Read()
        {
            // While a demo vector is active it wins even over an open window or typing, so Fake
            // can steer the view behind a dialog.
            if (Time.unscaledTime < fakeUntil)
                return (fakePan, fakeTurn);
            if (Window.IsOpen || App.I == null || App.I.Typing())
                return (Vector2.zero, Vector2.zero);

            var k = Keyboard.current;
            if (k == null)
                return (Vector2.zero, Vector2.zero);

            // Opposite arrows cancel: left plus right gives 0, so each axis is always -1, 0 or 1.
            var dir = new Vector2(
                (k.rightArrowKey.isPressed ? 1 : 0) - (k.leftArrowKey.isPressed ? 1 : 0),
                (k.upArrowKey.isPressed ? 1 : 0) - (k.downArrowKey.isPressed ? 1 : 0));

            // Ctrl/Shift chwyta obrót - wtedy te same strzałki obracają.
            return k.ctrlKey.isPressed || k.shiftKey.isPressed
                ? (Vector2.zero, dir)
                : (dir, Vector2.zero);
        }

        /// <summary>
        /// Each call replaces the previous vectors; seconds of zero or less leaves no active
        /// window, since unscaled time must be strictly below the deadline.
        /// </summary>
        public static void Fake(Vector2 pan, Vector2 turn, float seconds)
        {
            fakePan = pan;
            fakeTurn = turn;
            fakeUntil = Time.unscaledTime + seconds;
        }
    }
}
