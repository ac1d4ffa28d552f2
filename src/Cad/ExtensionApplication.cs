/*
 * Loads and unloads the add-in's ribbon panel and keeps it in place while the host runs.
 * Initialize builds the panel at once if the ribbon exists, or else waits for the first ribbon
 * item event. It also rebuilds on workspace switches and after an aborted quit, and removes the
 * panel when quitting starts and at Terminate. After each build a bounded idle watch checks that
 * the host has not discarded the panel or left it on a fallback tab, rebuilding it at most twice.
 * Boolean flags record which handlers are attached so Terminate detaches only those, and handlers
 * catch exceptions instead of letting them reach the host.
 */
using System;
using System.Runtime.CompilerServices;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.Runtime;
using Gssoft.Windows;
using SmartSlopeGenerator.Abstractions;

namespace SmartSlopeGenerator.Cad
{
    public sealed class ExtensionApplication : IExtensionApplication
    {
        /// <summary>
        /// Number of idle events watched after a build before the watch stops.
        /// </summary>
        private const int MaxIdleTicks = 200;
        /// <summary>
        /// Rebuilds the idle watch may make before it gives up and reports.
        /// </summary>
        private const int MaxWatchRebuilds = 2;

        private readonly IRibbonBuilder _ribbonBuilder = new RibbonBuilder();
        private bool _itemInitializedHooked;
        private bool _sysVarHooked;
        private bool _quitHooked;
        private bool _idleWatchHooked;
        private int _idleTicks;
        private int _watchRebuilds;

        public void Initialize()
        {
            try
            {
                HookRibbon();
            }
            catch (System.Exception ex)
            {
                RibbonDiagnostics.InitializeBranch = "exception: " + ex.GetType().Name + " — " + ex.Message;
                RibbonDiagnostics.LogOnly("Ribbon build failed: " + ex.GetType().Name + " — " + ex.Message);
                RibbonDiagnostics.Report(HostInfo.RibbonUnavailableNotice);
            }
        }

        /// <summary>
        /// As a separate, non-inlined method, the types it references load when it is called, so a
        /// load failure surfaces as an exception inside Initialize's try block.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HookRibbon()
        {
            // With no ribbon wanted, no event is hooked at all, so Terminate later has nothing to
            // detach.
            if (!HostInfo.BuildRibbon)
            {
                RibbonDiagnostics.InitializeBranch = "ribbon deliberately NOT built on GstarCAD (E-BF)";
                RibbonDiagnostics.Report(HostInfo.RibbonUnavailableNotice);
                return;
            }

            if (ComponentManager.Ribbon != null)
            {
                RibbonDiagnostics.InitializeBranch = "immediate build (ribbon existed at load)";
                _ribbonBuilder.BuildOrRebuild();
                StartIdleWatch();
            }
            else
            {
                RibbonDiagnostics.InitializeBranch = "waiting for ItemInitialized (ribbon was null at load)";
                ComponentManager.ItemInitialized += OnItemInitialized;
                _itemInitializedHooked = true;
            }

            // Workspace and quit events are hooked in both branches above.
            Gssoft.Gscad.ApplicationServices.Core.Application.SystemVariableChanged += OnSystemVariableChanged;
            _sysVarHooked = true;

            Gssoft.Gscad.ApplicationServices.Core.Application.BeginQuit += OnBeginQuit;
            Gssoft.Gscad.ApplicationServices.Core.Application.QuitWillStart += OnQuitWillStart;
            Gssoft.Gscad.ApplicationServices.Core.Application.QuitAborted += OnQuitAborted;
            _quitHooked = true;
        }

        public void Terminate()
        {
            try
            {
                // Only handlers flagged as attached are detached.
                if (_itemInitializedHooked) ComponentManager.ItemInitialized -= OnItemInitialized;
                if (_sysVarHooked) Gssoft.Gscad.ApplicationServices.Core.Application.SystemVariableChanged -= OnSystemVariableChanged;
                if (_quitHooked)
                {
                    Gssoft.Gscad.ApplicationServices.Core.Application.BeginQuit -= OnBeginQuit;
                    Gssoft.Gscad.ApplicationServices.Core.Application.QuitWillStart -= OnQuitWillStart;
                    Gssoft.Gscad.ApplicationServices.Core.Application.QuitAborted -= OnQuitAborted;
                }
                StopIdleWatch();
                // Clearing the flags makes a second Terminate a no-op for these events.
                _itemInitializedHooked = _sysVarHooked = _quitHooked = false;

                // The removal result is logged, and any exception is swallowed so unloading never
                // throws.
                if (HostInfo.BuildRibbon)
                    RibbonDiagnostics.LogOnly(_ribbonBuilder.RemoveAtShutdown("Terminate"));
            }
            catch (System.Exception) { }
        }

        private void OnItemInitialized(object? sender, RibbonItemEventArgs e)
        {
            // The event can fire before the ribbon exists; the handler stays attached until it
            // does, then detaches so this build runs once.
            if (ComponentManager.Ribbon == null) return;
            ComponentManager.ItemInitialized -= OnItemInitialized;
            _itemInitializedHooked = false;
            try
            {
                RibbonDiagnostics.InitializeBranch = "ItemInitialized fired — built on first ribbon activity";
                _ribbonBuilder.BuildOrRebuild();
                StartIdleWatch();
            }
            catch (System.Exception ex)
            {
                RibbonDiagnostics.LogOnly("Ribbon build failed on ItemInitialized: " + ex.Message);
                RibbonDiagnostics.Report(HostInfo.RibbonUnavailableNotice);
            }
        }

        /// <summary>
        /// Both quit-start events lead to the same removal path.
        /// </summary>
        private void OnBeginQuit(object? sender, BeginQuitEventArgs e) => RemoveBeforeHostSaves("BeginQuit");
        private void OnQuitWillStart(object? sender, EventArgs e) => RemoveBeforeHostSaves("QuitWillStart");

        private void OnQuitAborted(object? sender, EventArgs e)
        {
            // After a quit is cancelled, the panel removed at quit start is rebuilt and watched
            // again.
            if (!HostInfo.BuildRibbon) return;
            try
            {
                _ribbonBuilder.BuildOrRebuild();
                StartIdleWatch();
                RibbonDiagnostics.LogOnly("Quit aborted — ribbon panel restored.");
            }
            catch (System.Exception ex)
            {
                RibbonDiagnostics.LogOnly("Ribbon rebuild after QuitAborted failed: " + ex.Message);
                RibbonDiagnostics.Report(HostInfo.RibbonUnavailableNotice);
            }
        }

        private void RemoveBeforeHostSaves(string trigger)
        {
            if (!HostInfo.BuildRibbon) return;
            try { RibbonDiagnostics.LogOnly(_ribbonBuilder.RemoveAtShutdown(trigger)); }
            catch (System.Exception ex) { RibbonDiagnostics.LogOnly("Teardown at " + trigger + " FAILED: " + ex.Message); }
        }

        private void OnSystemVariableChanged(object? sender, SystemVariableChangedEventArgs e)
        {
            // Only changes to WSCURRENT (the current workspace) trigger a rebuild; other variables
            // are ignored.
            if (!string.Equals(e.Name, "WSCURRENT", StringComparison.OrdinalIgnoreCase)) return;
            try { _ribbonBuilder.BuildOrRebuild(); StartIdleWatch(); }
            catch (System.Exception ex)
            {
                RibbonDiagnostics.LogOnly("Ribbon rebuild after a WSCURRENT workspace switch failed: " + ex.Message);
                RibbonDiagnostics.Report(HostInfo.RibbonUnavailableNotice);
            }
        }

        // --- Idle watch ---
        private void StartIdleWatch()
        {
            // Counters reset even when the watch is already running, so each build gets a fresh
            // window of 200 idle events and 2 rebuilds.
            _idleTicks = 0;
            _watchRebuilds = 0;
            if (_idleWatchHooked) return;
            Gssoft.Gscad.ApplicationServices.Core.Application.Idle += OnIdleWatch;
            _idleWatchHooked = true;
        }

        private void StopIdleWatch()
        {
            if (!_idleWatchHooked) return;
            Gssoft.Gscad.ApplicationServices.Core.Application.Idle -= OnIdleWatch;
            _idleWatchHooked = false;
        }

        private void OnIdleWatch(object? sender, EventArgs e)
        {
            try
            {
                // For example, the 201st idle event since the last reset stops the watch.
                if (++_idleTicks > MaxIdleTicks) { StopIdleWatch(); return; }

                bool exists = _ribbonBuilder.PanelExists;
                // The healthy state is a panel that exists and is not left on the fallback tab
                // while the host tab exists. In that state the watch keeps checking until 100 idle
                // events have passed, then stops early.
                if (exists && !(_ribbonBuilder.PanelIsOnFallbackTab && _ribbonBuilder.HostTabExists))
                {
                    if (exists && _idleTicks >= 100) StopIdleWatch();
                    return;
                }

                // Past this point the panel is missing or misplaced; after two rebuilds the watch
                // stops and reports the ribbon as unavailable.
                if (_watchRebuilds >= MaxWatchRebuilds)
                {
                    StopIdleWatch();
                    RibbonDiagnostics.LogOnly("Idle watch gave up: the host discarded the panel after " + MaxWatchRebuilds + " rebuild(s).");
                    RibbonDiagnostics.Report(HostInfo.RibbonUnavailableNotice);
                    return;
                }

                _watchRebuilds++;
                // A rebuild here does not reset the tick count, so rebuilds share the same
                // 200-event window.
                _ribbonBuilder.BuildOrRebuild();
                RibbonDiagnostics.LogOnly(exists ? "Idle watch: the host's Add-ins tab appeared late — panel moved onto it." : "Idle watch: the host discarded the ribbon panel during its own ribbon build — rebuilt.");
            }
            catch (System.Exception ex)
            {
                // Any error ends the watch instead of repeating on every idle event.
                StopIdleWatch();
                RibbonDiagnostics.LogOnly("Ribbon idle watch stopped after an error: " + ex.Message);
            }
        }
    }
}
