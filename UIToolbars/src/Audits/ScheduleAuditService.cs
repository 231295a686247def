/*
 * Keeps audit results in step with project edits: each entity change reported by the project data
 * is checked for the kinds of entities it touches, and the matching audits are re-run through a
 * new AuditManager. A result is published as an AuditChangedEvent only when it differs element by
 * element from the last result kept for that audit, and it then replaces the kept one. The
 * Materials and Luminaires audits run on entity changes only until the schedule viewmodel of that
 * name reports ready. The other three audits run on the thread pool, each behind its own flag and
 * lock, so a request made while one is running is dropped.
 */
using DomainData.Entity.Audit;
using DomainData.Entity.Products;
using DomainData.Entity.RevitProperties;
using DomainData.Project;
using DomainData.Scene;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Arrangement;
using DomainLogic.Audits;
using Prism.Events;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UICore.Events;

namespace UIToolbars.Audits
{
    /// <summary>
    /// Background service that re-runs audits on entity changes and publishes
    /// results so the schedule viewmodels can refresh their presentation state.
    /// </summary>
    internal class ScheduleAuditService
    {
        private readonly IProjectData data;
        private readonly IEventAggregator eventAggregator;

        /// <summary>
        /// Each flag is set while its audit is running, and is read and written only under the lock
        /// of the same name.
        /// </summary>
        private bool doingDefinitionAudit;
        private bool doingArrangementWarningAudit;
        private bool doingOverlapAudit;

        /// <summary>
        /// The last published result for each audit, compared with SequenceEqual so an unchanged
        /// result is not republished; these start empty, so a first empty result publishes nothing.
        /// </summary>
        private List<IAuditResult> lastMaterialAudit = new List<IAuditResult>();
        private List<IAuditResult> lastDefinitionAudit = new List<IAuditResult>();
        private List<IAuditResult> lastArrangementWarningAudit = new List<IAuditResult>();
        private List<IAuditResult> lastOverlapAudit = new List<IAuditResult>();

        /// <summary>
        /// These are set by OnScheduleViewModelReady and never cleared here; volatile so that
        /// OnEntityChange reads the latest write.
        /// </summary>
        private volatile bool materialVmReady;
        private volatile bool luminairesVmReady;

        private readonly object definitionLock = new object();
        private readonly object arrangementWarningLock = new object();
        private readonly object overlapLock = new object();

        public ScheduleAuditService(IProjectData data, IEventAggregator eventAggregator)
        {
            this.data = data;
            this.eventAggregator = eventAggregator;

            // Both subscriptions are made at construction, so entity changes before this point are
            // not audited.
            data.OnEntityChange += (_, e) => OnEntityChange(e);
            eventAggregator.GetEvent<ScheduleViewModelReadyEvent>()
                .Subscribe(OnScheduleViewModelReady);
        }

        /// <summary>
        /// Source names must match exactly; any other name leaves both flags unchanged.
        /// </summary>
        private void OnScheduleViewModelReady(ScheduleViewModelReadyData ready)
        {
            if (ready.SourceName == "Materials")
            {
                materialVmReady = true;
            }

            if (ready.SourceName == "Luminaires")
            {
                luminairesVmReady = true;
            }
        }

        /// <summary>
        /// The checks are independent, so one change can start several audits; for example, a
        /// change holding an Arrangement starts both the overlap and the arrangement warning audit.
        /// Only the definition audit is awaited.
        /// </summary>
        private async Task OnEntityChange(IEntityChange change)
        {
            if (!materialVmReady)
            {
                // Only added Material or OverrideMaterial entities and removed OverrideMaterial
                // entities start the audit; a removed Material does not.
                if (change.GetAdded().OfType<Material>().Any()
                    || change.GetAdded().OfType<OverrideMaterial>().Any()
                    || change.GetRemoved().OfType<OverrideMaterial>().Any())
                {
                    RunMaterialAudit();
                }
            }

            if (!luminairesVmReady)
            {
                if (change.ChangeHas<BaseProductDefinition>()
                    || change.ChangeHas<SceneSettings>()
                    || change.ChangeHas<SceneDefinition>())
                {
                    await DoDefinitionAuditAsync();
                }
            }

            if (change.ChangeHas<ProductInsert>() || change.ChangeHas<Arrangement>())
            {
                DoOverlapAuditAsync();
            }

            if (change.ChangeHas<Arrangement>())
            {
                DoArrangementWarningAuditAsync();
            }
        }

        /// <summary>
        /// Unlike the other audits, this runs synchronously on the caller's thread and has no
        /// running flag.
        /// </summary>
        private void RunMaterialAudit()
        {
            var mgr = new AuditManager(data);
            var result = mgr.ExecuteAudit("Materials");

            if (lastMaterialAudit.SequenceEqual(result))
            {
                return;
            }

            eventAggregator.GetEvent<AuditChangedEvent>().Publish(new AuditChangedData
            {
                SourceName = "Materials",
                AuditResult = result.ToArray()
            });
            lastMaterialAudit = result;
        }

        private async Task DoDefinitionAuditAsync()
        {
            // Test-and-set under the lock, so overlapping changes start at most one Luminaires
            // audit; a later call returns at once while one is running.
            lock (definitionLock)
            {
                if (doingDefinitionAudit)
                {
                    return;
                }

                doingDefinitionAudit = true;
            }

            try
            {
                var auditMgr = new AuditManager(data);
                // ExecuteAudit runs on the thread pool, and the compare-and-publish step after the
                // await may resume on another thread.
                var result = await Task.Run(() => auditMgr.ExecuteAudit("Luminaires"));

                if (!lastDefinitionAudit.SequenceEqual(result))
                {
                    eventAggregator.GetEvent<AuditChangedEvent>().Publish(new AuditChangedData
                    {
                        SourceName = "Luminaires",
                        AuditResult = result.ToArray()
                    });
                    lastDefinitionAudit = result;
                }
            }
            finally
            {
                // Cleared in finally so that an audit which throws does not leave the flag set and
                // block every later run.
                lock (definitionLock)
                {
                    doingDefinitionAudit = false;
                }
            }
        }

        /// <summary>
        /// Uses the same running guard and compare-then-publish steps as DoDefinitionAuditAsync,
        /// for the Overlap audit.
        /// </summary>
        private async Task DoOverlapAuditAsync()
        {
            lock (overlapLock)
            {
                if (doingOverlapAudit)
                {
                    return;
                }

                doingOverlapAudit = true;
            }

            try
            {
                var auditMgr = new AuditManager(data);
                var result = await Task.Run(() => auditMgr.ExecuteAudit("Overlap"));

                if (!lastOverlapAudit.SequenceEqual(result))
                {
                    eventAggregator.GetEvent<AuditChangedEvent>().Publish(new AuditChangedData
                    {
                        SourceName = "Overlap",
                        AuditResult = result.ToArray()
                    });
                    lastOverlapAudit = result;
                }
            }
            finally
            {
                lock (overlapLock)
                {
                    doingOverlapAudit = false;
                }
            }
        }

        private async Task DoArrangementWarningAuditAsync()
        {
            lock (arrangementWarningLock)
            {
                if (doingArrangementWarningAudit)
                {
                    return;
                }

                doingArrangementWarningAudit = true;
            }

            try
            {
                var auditMgr = new AuditManager(data);
                // The audit is named with a space, but its results are published under SourceName
                // ArrangementWarnings, so subscribers must match on that name.
                var result = await Task.Run(() => auditMgr.ExecuteAudit("Arrangement Warning"));

                if (!lastArrangementWarningAudit.SequenceEqual(result))
                {
                    eventAggregator.GetEvent<AuditChangedEvent>().Publish(new AuditChangedData
                    {
                        SourceName = "ArrangementWarnings",
                        AuditResult = result.ToArray()
                    });
                    lastArrangementWarningAudit = result;
                }
            }
            finally
            {
                lock (arrangementWarningLock)
                {
                    doingArrangementWarningAudit = false;
                }
            }
        }
    }
}
