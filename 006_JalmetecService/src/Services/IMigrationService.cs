/*
 * Three migration steps, each returning a Result. The interface extends IDisposable, so owners
 * dispose it.
 */
using System;
using CSharpFunctionalExtensions;

namespace Jalmetec.Service.Services
{
    public interface IMigrationService : IDisposable
    {
        Result ScheduleMigration();
        Result UninstallJalmetecIfThereWasMigration();
        Result RescheduleMigrationIfNeeded();
    }
}
