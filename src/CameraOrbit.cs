using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.UIElements;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace KeelToOrbit
{
    /// <summary>
    /// Kamera krążąca wokół celu. W trybie przesuwania lewy przycisk (lub jeden palec) przesuwa cel,
    /// prawy przycisk obraca kamerę, a dwa palce przesunięte razem też ją obracają; w zwykłym trybie
    /// lewy przycisk obraca. Kółko i rozsunięcie palców przybliżają, strzałki przesuwają i obracają.
    /// Kliknięcie to wciśnięcie i puszczenie bez przeciągania.
    /// </summary>
    public class CameraOrbit : MonoBehaviour
    {
        public Vector3 Target = new Vector3(0, 6, 4);
        /// <summary>
        /// Angles are in degrees. The starting values are overwritten by Configure.
        /// </summary>
        float yaw = 173, pitch = 34, distance = 205;
        float MinDistance = 22, MaxDistance = 420;
        float minPitch = 12, maxPitch = 85;

        /// <summary>Tryb przesuwania: lewy przycisk przesuwa cel, prawy obraca kamerę.</summary>
        public bool PanFirst
        {
            get;
            private set;
        }

        Vector3 goalTarget;          // gdzie cel kamery chce dotrzeć
        float goalDistance;
        const float ClickSlop = 12;          // o tyle pikseli wskaźnik może się ruszyć, a to wciąż kliknięcie
        float panRadius;                     // promień, poza który cel nie wyjedzie (0 — bez limitu)
        bool dragging;
        bool rotating;
        Vector2 pressAt,
                rotateAt;
        float   moved;                       // największa odległość od miejsca wciśnięcia
        float   rotateMoved;
        /// <summary>
        /// Negative infinity lets automatic spin start straight away, before any input.
        /// </summary>
        float   lastInput = float.NegativeInfinity;

        /// <summary>Prędkość samoczynnego obrotu (stopnie na sekundę), gdy przez 8 s nikt nie rusza kamery.</summary>
        public float Spin;

        Camera cam;
        // Przy skupieniu na punkcie kamera patrzy w dół co najmniej pod tym kątem.
        const float FocusMinPitch = 26.7f;
        /// <summary>
        /// When set, the pitch is eased towards this value until it gets within 0.05°.
        /// </summary>
        float? pitchGoal;

        /// <summary>Kliknięcie lub dotknięcie bez przeciągania, poza interfejsem.</summary>
        public event Action<Vector2> Clicked;

        void Awake()
        {
            cam          = GetComponent<Camera>();
            goalTarget   = Target;
            goalDistance = distance;
        }

        /// <summary>
        /// Touch.activeTouches in ReadInput needs EnhancedTouch to be enabled.
        /// </summary>
        void OnEnable() => EnhancedTouchSupport.Enable();

        void OnDisable() => EnhancedTouchSupport.Disable();

        public float Yaw => yaw;
        public float Pitch => pitch;

        public void Configure(Vector3 target, float yawDeg, float pitchDeg, float dist, float min, float max)
        {
            Target = goalTarget = target;
            yaw = yawDeg;
            pitch = pitchDeg;
            distance = goalDistance = dist;
            MinDistance = min;
            MaxDistance = max;
            pitchGoal = null;
        }

        /// <summary>Ustawia tryb sterowania i ograniczenia kamery.</summary>
        /// <param name="panFirst">Czy lewy przycisk przesuwa cel zamiast obracać.</param>
        /// <param name="radius">Promień, w którym musi zostać cel (0 — bez limitu).</param>
        public void Controls(bool panFirst, float radius, float minPitchDeg, float maxPitchDeg)
        {
            PanFirst = panFirst;
            panRadius = radius;
            minPitch = minPitchDeg;
            maxPitch = maxPitchDeg;
        }

        /// <summary>Płynnie przenosi cel kamery na podany punkt i ustawia odległość.</summary>
        public void FocusOn(Vector3 point, float dist)
        {
            goalTarget   = point;
            goalDistance = dist;
            // gdy kamera patrzy zbyt płasko, dociągamy ją w dół
            pitchGoal = pitch < FocusMinPitch ? FocusMinPitch : null;
        }

        void LateUpdate()
        {
            // Input runs before the easing, so pans and zooms this frame already show in the
            // camera position.
            ReadInput();
            Keys(Time.unscaledDeltaTime);

            // Unscaled time, so the spin and the easing keep working even when the game is paused.
            if (Spin != 0 && !dragging && Time.unscaledTime - lastInput > 8) yaw += Spin * Time.unscaledDeltaTime;

            // Frame-rate-independent easing. At 60 fps t is about 0.08, which covers roughly 63%
            // of the gap in 0.2 s.
            var t = 1 - Mathf.Exp(-Time.unscaledDeltaTime * 5);
            Target   = Vector3.Lerp(Target, goalTarget, t);
            // The goal is clamped every frame, so a change to the limits from Configure takes
            // effect straight away.
            goalDistance = Mathf.Clamp(goalDistance, MinDistance, MaxDistance);
            distance = Mathf.Lerp(distance, goalDistance, t);
            if (dragging) pitchGoal = null;             // gest przejął pion — przerywamy dociąganie
            if (pitchGoal is { } p0)
            {
                pitch = Mathf.Lerp(pitch, p0, t);
                if (Mathf.Abs(pitch - p0) < .05f) pitchGoal = null;
            }
            // The clamp comes after the eased pull and after every input, so pitch always stays
            // within minPitch to maxPitch.
            pitch = Mathf.Clamp(pitch, minPitch, maxPitch);
            var rot = Quaternion.Euler(pitch, yaw, 0);
            transform.SetPositionAndRotation(Target + rot * new Vector3(0, 0, -distance), rot);
        }

        /// <summary>Przesuwanie i obrót z klawiatury — tylko w trybie przesuwania.</summary>
        void Keys(float dt)
        {
            if (!PanFirst) return;

            var (pan, turn) = KeyNav.Read();
            if (pan != Vector2.zero)
            {
                // przesunięcie liczone jak przeciągnięcie od środka ekranu
                var mid = new Vector2(Screen.width, Screen.height) * .5f;
                // Moving the point under the centre by pan·PanSpeed·dt pixels makes the pan speed
                // depend on the screen scale.
                Pan(mid, mid - pan * (KeyNav.PanSpeed * dt));
                lastInput = Time.unscaledTime;
            }
            if (turn != Vector2.zero)
            {
                yaw   += turn.x * KeyNav.YawSpeed * dt;
                pitch += turn.y * KeyNav.PitchSpeed * dt;
                lastInput = Time.unscaledTime;
            }
        }

        /// <summary>Czy punkt ekranu leży nad elementem interfejsu.</summary>
        static bool OverUi(Vector2 screenPos)
        {
            // panel liczy y od góry ekranu, wejście od dołu
            var panel = App.I?.Root?.panel;
            if (panel == null) return false;
            // Input counts y from the bottom and the panel from the top, so y is flipped before
            // conversion.
            var p = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
            return panel.Pick(p) != null;
        }

        /// <summary>Punkt na poziomej płaszczyźnie celu pod danym punktem ekranu.</summary>
        Vector3 Ground(Vector2 screen)
        {
            var ray = cam.ScreenPointToRay(screen);
            // A horizontal ray, or one pointing away from the plane, gives t of 0 or less. The
            // point then falls back to the ray origin instead of a far or reversed intersection.
            var t   = ray.direction.y != 0 ? (Target.y - ray.origin.y) / ray.direction.y : 0;
            return ray.origin + ray.direction * Mathf.Max(0, t);
        }

        /// <summary>Przesuwa cel tak, by punkt pod <paramref name="from"/> trafił pod <paramref name="to"/>.</summary>
        void Pan(Vector2 from, Vector2 to)
        {
            var shift = Ground(from) - Ground(to);
            // Panning never changes height. Only horizontal offsets are applied.
            shift.y = 0;
            goalTarget += shift;
            // Target moves together with goalTarget, so the pan shows at once and the point under
            // the cursor follows it without easing lag.
            Target     += shift;
            KeepOnDeck();
        }

        void KeepOnDeck()
        {
            if (panRadius <= 0) return;
            goalTarget = ClampToDeck(goalTarget);
            Target = ClampToDeck(Target);
        }

        /// <summary>Trzyma punkt w promieniu przesuwania, a jego wysokość między 0 a 12.</summary>
        Vector3 ClampToDeck(Vector3 p)
        {
            var flat = new Vector2(p.x, p.z);
            // Only the horizontal distance from the world origin is limited. Height is clamped
            // separately to 0..12.
            if (flat.magnitude > panRadius) flat = flat.normalized * panRadius;
            return new Vector3(flat.x, Mathf.Clamp(p.y, 0, 12), flat.y);
        }

        void Press(Vector2 at)
        {
            // A press that starts over the UI is never a click or drag for the camera.
            dragging = !OverUi(at);    // nad interfejsem nie przechwytujemy wskaźnika
            pressAt  = at;
            moved    = 0;
            if (dragging) lastInput = Time.unscaledTime;
        }

        /// <summary>Pozwala od razu wrócić do samoczynnego obrotu.</summary>
        public void ResumeSpin() => lastInput = float.NegativeInfinity;

        void Drag(Vector2 at, Vector2 delta, float speed)
        {
            if (!dragging) return;
            lastInput = Time.unscaledTime;
            // The largest distance seen is kept, so coming back to the starting point does not
            // turn a drag back into a click.
            moved     = Mathf.Max(moved, Vector2.Distance(at, pressAt));
            if (moved <= ClickSlop) return;             // to jeszcze kliknięcie

            if (PanFirst) { Pan(at - delta, at); return; }
            Rotate(delta * speed);
        }

        void Release(Vector2 at)
        {
            if (dragging && moved <= ClickSlop) Clicked?.Invoke(at);
            dragging = false;
        }

        void Zoom(float factor, Vector2? toward = null)
        {
            var before = goalDistance;
            goalDistance = Mathf.Clamp(goalDistance * factor, MinDistance, MaxDistance);
            lastInput = Time.unscaledTime;
            // Zoom towards the pointer works only in pan mode. The condition before > 0 guards the
            // division.
            if (PanFirst && toward is { } point && before > 0)
            {
                // przybliżamy w stronę wskaźnika: cel przesuwa się ku punktowi pod nim
                // w tej samej proporcji, w jakiej zmienia się odległość.
                var shift = (Ground(point) - goalTarget) * (1 - goalDistance / before);
                shift.y = 0;
                goalTarget += shift;
                KeepOnDeck();
            }
        }

        void RightPress(Vector2 at)
        {
            rotating = PanFirst && !OverUi(at);   // prawy obraca tylko w trybie przesuwania
            rotateAt = at;
            rotateMoved = 0;
        }

        void RightDrag(Vector2 at, Vector2 delta)
        {
            if (!rotating) return;
            lastInput = Time.unscaledTime;
            rotateMoved = Mathf.Max(rotateMoved, Vector2.Distance(at, rotateAt));
            if (rotateMoved > ClickSlop) Rotate(delta * .3f);
        }

        void ReadInput()
        {
            var ts = Touch.activeTouches;
            if (ts.Count >= 2)
            {
                var a = ts[0]; var b = ts[1];
                var spread = Vector2.Distance(a.screenPosition, b.screenPosition);
                var before = Vector2.Distance(a.screenPosition - a.delta, b.screenPosition - b.delta);
                // Fingers moving apart make the factor below 1 and bring the camera closer.
                // Max(spread, 1) prevents division by zero.
                if (before > 1) Zoom(before / Mathf.Max(spread, 1));

                var mid = (a.screenPosition + b.screenPosition) / 2;
                // Rotation needs the midpoint from the previous frame, so the first two-finger
                // frame only records it.
                if (PanFirst && twoActive) Rotate((mid - twoMid) * .25f);
                twoMid = mid;
                twoActive = true;
                // A second finger cancels a one-finger gesture, so lifting a finger afterwards
                // does not count as a click.
                dragging = false;
                return;
            }
            twoActive = false;

            if (ts.Count == 1)
            {
                var t = ts[0];
                if (t.phase == TouchPhase.Began) Press(t.screenPosition);
                else if (t.phase is TouchPhase.Ended or TouchPhase.Canceled) Release(t.screenPosition);
                else Drag(t.screenPosition, t.delta, .25f);
                return;
            }

            var m = Mouse.current;
            if (m == null) return;
            var pos = m.position.ReadValue();
            if (m.leftButton.wasPressedThisFrame) Press(pos);
            else if (m.leftButton.isPressed) Drag(pos, m.delta.ReadValue(), .3f);
            // This is checked separately from the press, because press and release can both fall
            // within one frame.
            if (m.leftButton.wasReleasedThisFrame) Release(pos);
            // prawy przycisk obraca kamerę
            if (m.rightButton.wasPressedThisFrame) RightPress(pos);
            else if (m.rightButton.isPressed) RightDrag(pos, m.delta.ReadValue());
            if (m.rightButton.wasReleasedThisFrame) rotating = false;
            var wheel = m.scroll.ReadValue().y;
            // Each wheel notch changes the distance by 10%, whatever the scroll magnitude.
            if (wheel != 0 && !OverUi(pos)) Zoom(wheel > 0 ? .9f : 1.1f, pos);
        }

        void Rotate(Vector2 delta)
        {
            yaw   += delta.x;
            // Moving up on screen raises the camera's view, so pitch decreases.
            pitch -= delta.y;
        }

        bool twoActive;
        Vector2 twoMid;
    }
}
