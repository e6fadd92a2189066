using CSharpFunctionalExtensions;
using IWshRuntimeLibrary;
using PeltaVio;
using ZenveVia.Common.Tools;
using Serilog;
using System;
using System.Runtime.InteropServices;
using File = System.IO.File;
using Path = System.IO.Path;

namespace Jalmetec.Tools.Services
{
    public class BrandingService
    {
        private readonly string shopName;

        public BrandingService(string shopName)
        {
            this.shopName = shopName;
        }

        public void UpdateShortcut(string appPath, bool isUpdating = true)
        {
            try
            {
                var name = string.IsNullOrEmpty(shopName) ? ProductNameProvider.Instanse.Name : shopName;
                var pathToShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), name + ".lnk");

                if (!System.IO.File.Exists(pathToShortcut) && isUpdating)
                {
                    Log.Debug("Desktop shortcut doesn't exists. Updating skipped.");
                    return;
                }

                Log.Debug($"Update shortcut by '{pathToShortcut}' path.");

                var targetPath = Path.Combine(appPath, ProductNameProvider.Instanse.Name + ".App.Runner.exe");
                var iconPath = Path.Combine(PathUtils.ToProgramDataPath("Images"), "logo.ico");

                if (!System.IO.File.Exists(iconPath))
                {
                    Log.Error("Icon path not found for shortcut, moving on");
                    return;
                }

                if (!FileUtils.DeleteFileSafe(pathToShortcut, out var message))
                {
                    Log.Warning("Can't delete shortcut: " + message);
                }

                // Created directly rather than from its CLSID: activating a COM object from a CLSID
                // aborts the whole process under Mono.
                IWshRuntimeLibrary.WshShell shell = new IWshRuntimeLibrary.WshShell();

                IWshRuntimeLibrary.IWshShortcut shortcut = shell.CreateShortcut(pathToShortcut) as IWshRuntimeLibrary.IWshShortcut;
                if(shortcut is null)
                {
                    Log.Error("Shortcut is not created using WshShell");
                    return;
                }

                shortcut.TargetPath = "file:///" + targetPath;
                shortcut.WindowStyle = 1;
                shortcut.Description = name;
                shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);
                shortcut.IconLocation = iconPath;
                shortcut.Arguments = " -r";
                shortcut.Save();

                Log.Information($"Shortcut created: path: {pathToShortcut}, appPath: {targetPath}, iconPath: {iconPath}");
            }
            catch (Exception e)
            {
                Log.Error(e, "Error creating shortcut.");
            }

        }

        public void DownloadIconAndLogo(string brandingIconUrl, string brandingLogoUrl)
        {
            try
            {
                var imagesDirectory = PathUtils.ToProgramDataPath("Images");
                if (!System.IO.Directory.Exists(imagesDirectory))
                {
                    System.IO.Directory.CreateDirectory(imagesDirectory);
                }

                var iconResult = DownloadFile(brandingIconUrl)
                    .OnSuccessTry(tempIcon =>
                    {
                        var iconPath = Path.Combine(imagesDirectory, "logo.ico");
                        if (!FileUtils.DeleteFileIfExistSafe(iconPath, out var msg))
                        {
                            Log.Warning($"Can't delete '{iconPath}': {msg}");
                        }
                        FileUtils.MoveFile(tempIcon, iconPath);
                        GrantPermissionToFile(iconPath);
                    });

                var logoResult = DownloadFile(brandingLogoUrl)
                    .OnSuccessTry(tempLogo =>
                    {
                        var logoPath = Path.Combine(imagesDirectory, "logo.png");
                        if (!FileUtils.DeleteFileIfExistSafe(logoPath, out var msg))
                        {
                            Log.Warning($"Can't delete '{logoPath}': {msg}");
                        }
                        FileUtils.MoveFile(tempLogo, logoPath);
                        GrantPermissionToFile(logoPath);
                    });

                var result = CSharpFunctionalExtensions.Result.Combine(iconResult, logoResult);
                if (result.IsFailure)
                {
                    Log.Error("Error during update logo and/or icon: " + result.Error);
                    return;
                }

                Log.Information("Icon and logo successfully downloaded.");
            }
            catch (Exception e)
            {
                Log.Error(e, "Error during update logo and/or icon");

            }
        }


        private static void GrantPermissionToFile(string path)
        {
            try
            {
                System.IO.DirectoryInfo info = new System.IO.DirectoryInfo(path);
                var accessControl = info.GetAccessControl();
                accessControl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.WorldSid, null), System.Security.AccessControl.FileSystemRights.FullControl,
                            System.Security.AccessControl.InheritanceFlags.ObjectInherit | System.Security.AccessControl.InheritanceFlags.ContainerInherit,
                            System.Security.AccessControl.PropagationFlags.NoPropagateInherit, System.Security.AccessControl.AccessControlType.Allow));

                info.SetAccessControl(accessControl);
            }
            catch (Exception e)
            {
                Log.Error(e, $"Error on grant permission to all users for file {path}");
            }

        }

        private static CSharpFunctionalExtensions.Result<string> DownloadFile(string brandingIconSource)
        {
            return ResultExt.
                Try(() =>
                {
                    using (var webClient = WebClientUtils.Create())
                    {
                        var tempImagePath = Path.Combine(Path.GetTempPath(), Path.GetFileName(Path.GetTempFileName()));
                        var imageContent = webClient.DownloadData(brandingIconSource);
                        System.IO.File.WriteAllBytes(tempImagePath, imageContent);

                        return tempImagePath;
                    }
                });
        }
    }
}
