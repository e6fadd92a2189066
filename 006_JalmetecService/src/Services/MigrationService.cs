using System;
using System.IO;
using CSharpFunctionalExtensions;
using Jalmetec.Tools;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Serilog;
using ZenveVia.Common.Tools;

namespace Jalmetec.Service.Services
{
    /// <summary>
    /// Moves a Jalmetec agent to Brinefen. The same binaries serve both products (the product is
    /// the first dot-part of the runner's file name), so the product folder is copied beside itself
    /// as Brinefen with the entry files renamed, the device identity is copied to Brinefen's
    /// registry key, and a one-time scheduled task registers and starts the Brinefen service.
    /// Brinefen, once running, uninstalls Jalmetec.
    /// </summary>
    public class MigrationService : IMigrationService
    {
        private const string JalmetecName = "Jalmetec";
        private const string BrinefenName = "Brinefen";
        private const string MigrationTaskName = "JalmetecToBrinefenMigration";
        private const string JalmetecUninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + JalmetecName;

        /// <summary>
        /// Files named after the product: the runners, the service, the tray app and the
        /// uninstaller, with their configs. Libraries keep their names.
        /// </summary>
        private static readonly string[] RenamedPrefixes =
        {
            JalmetecName + ".Service.", JalmetecName + ".App.", JalmetecName + ".Uninstaller."
        };

        private readonly IBrinefenRegistryService _brinefenRegistryService;
        private readonly IStorageService _storage;
        private readonly IFilesService _filesService;
        private readonly IWinTaskSchedulerService _winTaskSchedulerService;
        private readonly IExeRunner _exeRunner;
        private readonly ITimeSpanProvider _timeSpanProvider;
        private readonly ICommonRegistryService _commonRegistryService;

        public MigrationService(
            IBrinefenRegistryService brinefenRegistryService,
            IStorageService storage,
            IFilesService filesService,
            IWinTaskSchedulerService winTaskSchedulerService,
            IExeRunner exeRunner,
            ITimeSpanProvider timeSpanProvider,
            ICommonRegistryService commonRegistryService)
        {
            _brinefenRegistryService = brinefenRegistryService;
            _storage = storage;
            _filesService = filesService;
            _winTaskSchedulerService = winTaskSchedulerService;
            _exeRunner = exeRunner;
            _timeSpanProvider = timeSpanProvider;
            _commonRegistryService = commonRegistryService;
        }

        /// <summary>
        /// The installed product folder: the parent of the app-&lt;version&gt; folder.
        /// </summary>
        private static string ProductDirectory => Path.GetDirectoryName(PathUtils.GetApplicationDirectory());

        private static string BrinefenDirectory => Path.Combine(Path.GetDirectoryName(ProductDirectory), BrinefenName);

        public Result ScheduleMigration()
        {
            if (!ProductNameProvider.Instanse.IsJalmetec)
                return Result.Fail("Only Jalmetec migrates to Brinefen.");

            Log.Information("Scheduling the migration of device {uuid} to Brinefen.", _storage.Device?.Uuid);
            return ResultExt.TryAction(CopyProduct, true, nameof(CopyProduct))
                .OnSuccess(TransferRegistryData)
                .OnSuccess(RegisterMigrationTask)
                .OnFailure(error => Log.Error("Scheduling the migration failed: {error}", error));
        }

        /// <summary>
        /// In Brinefen, after a migration (Jalmetec's registry key holds this device's uuid), runs
        /// Jalmetec's uninstaller. Does nothing in Jalmetec or when Jalmetec is gone.
        /// </summary>
        public Result UninstallJalmetecIfThereWasMigration()
        {
            if (!ProductNameProvider.Instanse.IsBrinefen)
                return Result.Ok();

            var jalmetecUuid = BrinefenRegistryService.GetJalmetecRegistryService().GetUuid();
            var ownUuid = _brinefenRegistryService.GetUuid();
            if (jalmetecUuid.IsFailure || ownUuid.IsFailure || string.IsNullOrWhiteSpace(ownUuid.Value) || jalmetecUuid.Value != ownUuid.Value)
                return Result.Ok();

            var uninstallString = _commonRegistryService.GetString(RegistryHive.LocalMachine, RegistryView.Default, JalmetecUninstallKey, "UninstallString", true);
            if (uninstallString.IsFailure || string.IsNullOrWhiteSpace(uninstallString.Value))
            {
                Log.Debug("Jalmetec has no uninstaller registered, nothing to uninstall.");
                return Result.Ok();
            }

            Log.Information("Device {uuid} was migrated from Jalmetec, uninstalling Jalmetec.", ownUuid.Value);
            var run = _exeRunner.Run(uninstallString.Value.Trim('"'), new[] { "--silent" }, _timeSpanProvider.FromMinutes(10));
            if (run.IsSuccess)
                return Result.Ok();

            Log.Error("Uninstalling Jalmetec failed: {lines}", run.Error);
            return Result.Fail("Uninstalling Jalmetec failed.");
        }

        /// <summary>
        /// In Jalmetec, runs the migration task again while Brinefen's service is still missing;
        /// in Brinefen, removes the task, whose work is done.
        /// </summary>
        public Result RescheduleMigrationIfNeeded()
        {
            try
            {
                using (var taskService = new TaskService())
                {
                    var task = _winTaskSchedulerService.FindTaskByName(taskService, MigrationTaskName);
                    if (task.IsFailure)
                        return Result.Ok();

                    if (ProductNameProvider.Instanse.IsBrinefen)
                        return _winTaskSchedulerService.DeleteTask(taskService, task.Value);

                    var brinefenInstalled = ServicesUtils.TryCheckIfExists(BrinefenName);
                    if (brinefenInstalled.IsFailure || brinefenInstalled.Value || task.Value.State == TaskState.Running)
                        return Result.Ok();

                    Log.Information("The Brinefen service is still missing, running the migration task again.");
                    return _winTaskSchedulerService.RunTask(task.Value);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error checking the migration task.");
                return Result.Fail(e.Message);
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Copies the product folder to the Brinefen folder, renaming the product's own files.
        /// </summary>
        private void CopyProduct()
        {
            var source = ProductDirectory;
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                var relativeDirectory = Path.GetDirectoryName(file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                var name = Path.GetFileName(file);
                foreach (var prefix in RenamedPrefixes)
                {
                    if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        name = BrinefenName + name.Substring(JalmetecName.Length);
                        break;
                    }
                }

                var target = Path.Combine(BrinefenDirectory, relativeDirectory, name);
                FileUtils.CreateDirectoriesAlongFilePath(target);
                var copied = _filesService.CopyFile(file, target, true);
                if (copied.IsFailure)
                    throw new IOException($"Copying {file} to {target} failed: {copied.Error}");
            }
        }

        /// <summary>
        /// The device and computer uuids and the Emsisoft dates move to Brinefen's key, as the
        /// installer does in migration mode.
        /// </summary>
        private Result TransferRegistryData()
        {
            var brinefen = BrinefenRegistryService.GetBrinefenRegistryService();
            _brinefenRegistryService.GetEmsisoftLastScanDate().OnSuccess(date => brinefen.SetEmsisoftLastScanDate(date));
            _brinefenRegistryService.GetEmsisoftLastReportUploadDate().OnSuccess(date => brinefen.SetEmsisoftLastReportUploadDate(date));
            _brinefenRegistryService.GetComputerUuid().OnSuccess(uuid => brinefen.SetComputerUuid(uuid));
            return _brinefenRegistryService.GetUuid().OnSuccess(uuid => brinefen.SetUuid(uuid));
        }

        /// <summary>
        /// A one-time task, run as SYSTEM a minute from now, that registers and starts the
        /// Brinefen service from the copied runner.
        /// </summary>
        private Result RegisterMigrationTask()
        {
            return ResultExt.Try(() =>
            {
                using (var taskService = new TaskService())
                {
                    var runner = Path.Combine(BrinefenDirectory, BrinefenName + ".Service.Runner.exe");
                    var definition = taskService.NewTask();
                    definition.RegistrationInfo.Description = "Moves this device from Jalmetec to Brinefen.";
                    definition.Triggers.Add(new TimeTrigger(DateTime.Now + _timeSpanProvider.FromMinutes(1)));
                    definition.Actions.Add(new ExecAction("cmd.exe",
                        $"/c sc.exe create {BrinefenName} binPath= \"\\\"{runner}\\\"\" start= delayed-auto & sc.exe start {BrinefenName}"));

                    return _winTaskSchedulerService.RegisterTaskDefinition(taskService, MigrationTaskName, definition,
                            TaskCreation.CreateOrUpdate, "SYSTEM", null, TaskLogonType.ServiceAccount)
                        .OnSuccess(task => Log.Information("Migration task {task} registered.", task.Path));
                }
            }, true, nameof(RegisterMigrationTask));
        }
    }
}
