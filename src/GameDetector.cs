/*
 * Turns the per-frame GameSense measurements into a list of GameEvent values, judging hits and
 * kills by smoothed rises rather than absolute levels. State carried between calls drives
 * cooldowns and hold timers: the last values, the rise filters, a HUD average, a slowly decaying
 * HUD peak, and timestamps. Update must therefore receive consecutive frames, and Reset should be
 * called when that stream breaks. Dead decides whether death or respawn is watched, and
 * LowHealthActive stays latched until the vignette stays low.
 */
using System;
using System.Collections.Generic;

namespace PritaLix
{
    // Interprets what GameSense measures as named game moments.
    // The checks are mostly relative - they judge by change, not by how red
    // or bright the HUD is.
    // Pure logic, no threads or I/O: the caller invokes it once per analyzed
    // frame.
    internal sealed class GameDetector
    {
        /// <summary>
        /// Volatile so another thread can change the settings between frames.
        /// </summary>
        public volatile int Sensitivity = 5;            // 1..10, 10 = most easily triggered
        public volatile int EventMask = 0x7F;           // GameEvent bits that get to produce the effect
        public volatile bool LowHealthActive;           // still readable by the loop once the transient has passed
        public volatile bool Dead;

        double vignRise, vignLast;
        double killRise, killLast, centerLast;
        /// <summary>
        /// hudBase of -1 means no HUD peak has been seen yet.
        /// </summary>
        double hudAvg, hudBase = -1;

        DateTime lastHit = DateTime.MinValue, lastKill = DateTime.MinValue, lastReload = DateTime.MinValue, lastLowAmmo = DateTime.MinValue, lastDeath = DateTime.MinValue, lastRespawn = DateTime.MinValue;
        /// <summary>
        /// MaxValue marks a hold timer that is not running.
        /// </summary>
        DateTime lowSince = DateTime.MaxValue, calmSince = DateTime.MaxValue;
        DateTime hudLowSince = DateTime.MaxValue, hudHighSince = DateTime.MaxValue;
        bool inMatch;

        public void Reset()
        {
            vignRise = vignLast = killRise = killLast = centerLast = 0;
            hudAvg = 0; hudBase = -1;
            LowHealthActive = false; Dead = false; inMatch = false;
            lowSince = calmSince = hudLowSince = hudHighSince = DateTime.MaxValue;
        }

        // dtMs: wall time since the previous measurement, used to smooth the
        // HUD level.
        // Events are emitted once at detection; low health is reported once
        // and then held in LowHealthActive until the vignette calms down.
        public List<GameEvent> Update(GameSense m, double dtMs)
        {
            List<GameEvent> evs = new List<GameEvent>(2);
            // The step is held to (0,500] ms, with 40 used when none is given.
            if (dtMs <= 0) dtMs = 40;
            dtMs = Math.Min(500, dtMs);
            DateTime now = DateTime.UtcNow;
            // Scales every threshold: Sensitivity 10 gives 0.45, 5 gives 1.1 and 1 gives 1.62, and
            // out-of-range values are clamped first.
            double sens = 0.45 + (10 - Math.Max(1, Math.Min(10, Sensitivity))) * 0.13;

            // vignette tracks only what got *worse*, so steady wallpaper produces
            // no event.
            double dVign = m.Vignette - vignLast; vignLast = m.Vignette;
            // A rising frame pulls vignRise 60% of the way toward the increase, and any other
            // frame shrinks it to 55%. A jump of 0.05 from 0 gives 0.03, then 0.0165 on the next
            // steady frame.
            vignRise = dVign > 0 ? vignRise + (dVign - vignRise) * 0.6 : vignRise * 0.55;
            double dKill = m.KillText - killLast; killLast = m.KillText;
            killRise = dKill > 0 ? killRise + (dKill - killRise) * 0.6 : killRise * 0.6;
            double dCenter = m.CenterRed - centerLast; centerLast = m.CenterRed;

            // The smoothing depends on elapsed time: with dtMs 40, hudAvg moves about 11% of the
            // way toward HudLevel.
            hudAvg += (m.HudLevel - hudAvg) * (1 - Math.Exp(-dtMs / 350.0));

            // ---- one-shot events ----
            if (On(GameEvent.Hit) && !Dead && vignRise > 0.020 * sens && m.Vignette > 0.07)
            { if ((now - lastHit).TotalMilliseconds > 300) { lastHit = now; evs.Add(GameEvent.Hit); } }

            // ---- low health: held while the indicator is held ----
            if (m.Vignette > 0.075 * sens && !Dead)
            {
                calmSince = DateTime.MaxValue;
                // The vignette must stay above the threshold for more than 450 ms before low
                // health fires, and it fires once per latch.
                if (lowSince == DateTime.MaxValue) lowSince = now;
                if (On(GameEvent.LowHealth) && !LowHealthActive)
                {
                    if ((now - lowSince).TotalMilliseconds > 450) { LowHealthActive = true; evs.Add(GameEvent.LowHealth); }
                }
            }
            else
            {
                lowSince = DateTime.MaxValue;
                if (LowHealthActive)
                {
                    // Release needs a lower threshold (0.045 against 0.075, both times sens) held
                    // for 700 ms, so a vignette hovering near one level cannot toggle the latch.
                    if (m.Vignette < 0.045 * sens)
                    {
                        if (calmSince == DateTime.MaxValue) calmSince = now;
                        if ((now - calmSince).TotalMilliseconds > 700) { LowHealthActive = false; calmSince = DateTime.MaxValue; }
                    }
                    else calmSince = DateTime.MaxValue;
                }
            }

            // With sens 1.1, killRise must exceed 0.00275 while at least 0.4% of the kill region
            // is bright.
            bool killPop = killRise > 0.0025 * sens && m.KillText > 0.004;
            // The reticle turning red has to be *new* - a steady red tint would
            // otherwise go off on every frame.
            bool centerFresh = dCenter > 0.020 * sens && m.CenterRed > 0.02 && m.CenterRed < 0.30;
            if (On(GameEvent.Kill) && !Dead && (killPop || centerFresh))
            { if ((now - lastKill).TotalMilliseconds > 700) { lastKill = now; evs.Add(GameEvent.Kill); } }

            // If a hit fired recently, the ammo block's change is taken as part
            // of it, not a reload.
            bool hitRecent = (now - lastHit).TotalMilliseconds < 500;
            // Requires a visible HUD (HudLevel over 0.1), and reloads are spaced at least 1.6 s
            // apart.
            if (On(GameEvent.Reload) && !Dead && m.HudLevel > 0.1 && m.AmmoChange > 0.010 * sens && !hitRecent)
            { if ((now - lastReload).TotalMilliseconds > 1600) { lastReload = now; evs.Add(GameEvent.Reload); } }

            // AmmoRed by itself isn't low ammo - red weapon colours read as
            // bright red too. A low InnerRed keeps reddish frames out.
            if (On(GameEvent.LowAmmo) && !Dead && m.HudLevel > 0.1 && m.InnerRed < 0.12 && m.AmmoRed > 0.004 * sens)
            { if ((now - lastLowAmmo).TotalMilliseconds > 3000) { lastLowAmmo = now; evs.Add(GameEvent.LowAmmo); } }

            // ---- death / respawn: watch the whole HUD drop and come back ----
            // Ratchets up, but decays very slowly so a single bright frame can't
            // lock it in above anything the HUD could actually reach again.
            if (hudBase < 0 || m.HudLevel > hudBase) hudBase = Math.Max(hudBase, m.HudLevel);
            // With dtMs 40 the peak loses 0.004% per frame, and the loss is capped at 1% per call
            // for long steps.
            hudBase *= 1 - Math.Min(0.5, dtMs / 20000.0) * 0.02;

            if (!Dead)
            {
                // A match begins once the HUD is present and its smoothed level reaches half the
                // peak.
                if (m.HudLevel > 0.10 && hudBase > 0.14 && hudAvg > hudBase * 0.5) inMatch = true;
                // Death needs HudLevel under 22% of the peak for over 900 ms, fires at most once
                // per 5 s, and also clears the low-health latch.
                if (inMatch && m.HudLevel < hudBase * 0.22)
                {
                    if (hudLowSince == DateTime.MaxValue) hudLowSince = now;
                    if (On(GameEvent.Death) && (now - hudLowSince).TotalMilliseconds > 900
                        && (now - lastDeath).TotalMilliseconds > 5000)
                    { lastDeath = now; Dead = true; inMatch = false; hudLowSince = DateTime.MaxValue; LowHealthActive = false; evs.Add(GameEvent.Death); }
                }
                else hudLowSince = DateTime.MaxValue;
            }
            else
            {
                // Respawn needs the HUD back above 45% of the peak for 400 ms, at most once per
                // 1.5 s.
                if (m.HudLevel > hudBase * 0.45)
                {
                    if (hudHighSince == DateTime.MaxValue) hudHighSince = now;
                    if (On(GameEvent.Respawn) && (now - hudHighSince).TotalMilliseconds > 400
                        && (now - lastRespawn).TotalMilliseconds > 1500)
                    { lastRespawn = now; Dead = false; inMatch = true; hudHighSince = DateTime.MaxValue; evs.Add(GameEvent.Respawn); }
                }
                else hudHighSince = DateTime.MaxValue;
            }
            return evs;
        }

        /// <summary>
        /// Bit n of EventMask enables the GameEvent whose value is n, so 0x7F enables values 0..6.
        /// </summary>
        bool On(GameEvent e) { return (EventMask & (1 << (int)e)) != 0; }
    }
}
