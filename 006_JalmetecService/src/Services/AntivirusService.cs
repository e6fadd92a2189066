/*
 * Keeps a set of scan schedulers in step with the schedules held in device storage, then hands off
 * to the handler's own checks. On each Check, schedules present both in storage and in the running
 * set get their settings reapplied. Running schedulers whose Id is gone from storage are removed
 * and disposed, and new Ids get a fresh scheduler built from the shared registry, time and handler
 * services. The scheduler dictionary is static, so every instance of this service reads and
 * changes the same set. Uninstall and the two installation queries forward straight to the
 * handler.
 */
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Utils;
using PeltaVio;
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Jalmetec.Service.Services
{
    public class AntivirusService : IAntivirusService
    {
        private readonly IMavHandler _mavHandler;
        private readonly ITime _timeServices;
        private readonly IStorageService _storageService;
        private readonly IBrinefenRegistryService _brinefenRegistryService;
        
        public AntivirusService(IMavHandler mavHandler, IStorageService storageService, IBrinefenRegistryService brinefenRegistryService, ITime timeServices)
        {
            _mavHandler = mavHandler;
            _timeServices = timeServices;
            _storageService = storageService;
            _brinefenRegistryService = brinefenRegistryService;
        }
        
        /// <summary>
        /// The sync runs first and catches its own exceptions, so a failed schedule sync still lets
        /// run_checks go ahead.
        /// </summary>
        public async Task Check()
        {
            SyncEmsisoftScanSchedules();
            await _mavHandler.run_checks();
        }

        public Task Uninstall()
        {
            return _mavHandler.uninstall_eam();
        }

        public bool IsInstalledByJalmetec => _mavHandler.was_mav_installed_by_jalmetec();

        
        /// <summary>
        /// Only the handler's boolean is reported; the executable path it returns through the out
        /// parameter is discarded.
        /// </summary>
        public bool IsExists
        {
            get
            {
                return _mavHandler.is_av_installed(out var exePath);
            }
        }
        
        private EmsisoftScanScheduler CreateEmsisoftScanScheduler() 
            => new EmsisoftScanScheduler(_brinefenRegistryService, _timeServices, _mavHandler);

        
        /// <summary>
        /// Keyed by schedule Id and static, so it outlives any single service instance. An entry is
        /// disposed only when its Id drops out of storage.
        /// </summary>
        protected static ConcurrentDictionary<string, EmsisoftScanScheduler> ScanSchedulers { get; } = new ConcurrentDictionary<string, EmsisoftScanScheduler>();

        private void SyncEmsisoftScanSchedules()
        {
            try
            {

                // Missing option storage gives an empty set, which marks every running scheduler
                // for removal. ToDictionary throws on a duplicate Id; the catch below then logs it
                // before any scheduler has been touched, so the running set stays as it was.
                var newSchedules = (_storageService.Device.BrinefenOptionStorage?.EmsisoftScanSchedules ?? Array.Empty<EmsisoftScanSchedule>())
                    .ToDictionary(newSchedule => newSchedule.Id);

                var newSchedulesIds = newSchedules.Keys;
                // ConcurrentDictionary.Keys returns a snapshot, and the set operations below are
                // evaluated lazily inside the loops that remove and add entries. The snapshot
                // keeps those loops from seeing their own changes. Example: running {A, B} and
                // stored {B, C} give common {B}, remove {A}, add {C}.
                var runningSchedulesIds = ScanSchedulers.Keys;

                var commonIds = runningSchedulesIds.Intersect(newSchedulesIds);
                var toRemove = runningSchedulesIds.Except(newSchedulesIds);
                var toAdd = newSchedulesIds.Except(runningSchedulesIds);

                foreach (var commonId in commonIds)
                {
                    var schedulerSettings = new EmsisoftScanScheduleSettings(newSchedules[commonId]);
                    ScanSchedulers[commonId].ApplySchedule(schedulerSettings);
                }

                foreach (var removedId in toRemove)
                {
                    // TryRemove fails only if another caller removed this Id after the snapshot
                    // was taken; there is then nothing here to dispose.
                    if (ScanSchedulers.TryRemove(removedId, out var removedItem))
                    {
                        removedItem.Dispose();
                    }
                    else
                    {
                        Serilog.Log.Warning("Failed to remove scheduler from dictionary.");
                    }
                }

                foreach (var newId in toAdd)
                {
                    var schedulerSettings = new EmsisoftScanScheduleSettings(newSchedules[newId]);
                    var scheduler = CreateEmsisoftScanScheduler();
                    // Settings are applied before the scheduler is put in the dictionary, so
                    // readers of the dictionary see it only with a schedule applied.
                    scheduler.ApplySchedule(schedulerSettings);

                    // If another caller added the same Id first, this new scheduler is disposed
                    // and the existing one is kept.
                    if (!ScanSchedulers.TryAdd(newId, scheduler))
                    {
                        scheduler.Dispose();
                        Serilog.Log.Warning("Failed to add new scheduler to dictionary.");
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error syncing Emsisoft scan schedules.");
            }
        }
        
        
    }
}
