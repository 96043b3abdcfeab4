using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Platform.Storage;

namespace Choreo.App.Avalonia.Tests;

/// <summary>
/// Answers the window's file pickers with the path a test names, as a user picking that file would.
/// Avalonia's storage interfaces are closed to user code at compile time, so they are served through DispatchProxy.
/// </summary>
public sealed class TestStorage : IStorageProviderFactory
{
    public static readonly TestStorage Instance = new();

    /// <summary>
    /// Read each time a picker opens. Null answers as a cancelled picker does: no files from open,
    /// null from save.
    /// </summary>
    public static string? NextPath { get; set; }

    public static void Register()
    {
        // The locator's registration is public at run time only.
        dynamic locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null)!;
        // One constant instance serves every window, so tests steer all pickers through the static
        // NextPath.
        locator.Bind<IStorageProviderFactory>().ToConstant(Instance);
    }

    public IStorageProvider CreateProvider(TopLevel topLevel) => DispatchProxy.Create<IStorageProvider, Provider>();

    public class Provider : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            var file = NextPath is null ? null : File.For(NextPath);
            // Any member not handled here throws, so a new use of the storage API fails the test
            // instead of getting a silent default.
            return targetMethod!.Name switch
            {
                "get_CanOpen" or "get_CanSave" => true,
                "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(file is null ? [] : [file]),
                "SaveFilePickerAsync" => Task.FromResult(file),
                _ => throw new NotSupportedException(targetMethod.Name)
            };
        }
    }

    public class File : DispatchProxy
    {
        private string _path = "";

        public static IStorageFile For(string path)
        {
            // DispatchProxy builds the instance itself, so the path is set afterwards by casting
            // the proxy back to its class.
            var file = DispatchProxy.Create<IStorageFile, File>();
            ((File)(object)file)._path = path;
            return file;
        }

        /// <summary>
        /// Paths must be absolute, because new Uri throws on a relative one. OpenWriteAsync
        /// truncates an existing file.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod!.Name switch
        {
            "get_Name" => Path.GetFileName(_path),
            "get_Path" => new Uri(_path),
            "OpenReadAsync" => Task.FromResult<Stream>(System.IO.File.OpenRead(_path)),
            "OpenWriteAsync" => Task.FromResult<Stream>(System.IO.File.Create(_path)),
            "Dispose" => null,
            _ => throw new NotSupportedException(targetMethod.Name)
        };
    }
}
