/*
 * Exposes a Version property and two actions: AddToStartup, which takes a parent directory path,
 * and DownloadImagesUpdateShortcut.
 */
using System;

namespace Jalmetec.Service.Services
{
    public interface IApplicationManagerService
    {
        Version JalmetecVersion { get; }

        void AddToStartup(string parentDirectoryPath);
        void DownloadImagesUpdateShortcut();
    }
}
