/*
 * These tests exercise CloudAccountService against the API at SOLROMEX_API_URL. They cover
 * registering, logging in, uploading a skin and a cape, and logging out, along with the exact
 * messages shown for a taken email, a wrong password, a missing token and a non-PNG file. The
 * service keeps the token and username between calls. Registering or logging in must therefore
 * come before an upload, and logging out clears both values.
 */
using AlvaLia.App.Services;

namespace AlvaLia.Tests;

/// <summary>Runs under stubs/run.sh, which gives the stand-in cloud API's address.</summary>
public sealed class CloudTests
{
    /// <summary>
    /// If the variable is unset, the static initialiser throws, so every test in the class fails
    /// instead of contacting some other host.
    /// </summary>
    private static readonly string Api = Environment.GetEnvironmentVariable("SOLROMEX_API_URL")
        ?? throw new InvalidOperationException("Run the tests with stubs/run.sh.");

    /// <summary>
    /// Each call writes to its own new temporary folder, so repeated skin.png files never overwrite
    /// one another.
    /// </summary>
    private static string WriteFile(byte[] bytes)
    {
        var path = Path.Combine(TestHome.NewFolder(), "skin.png");
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// This file is written once and shared by both tests as the upload the service accepts.
    /// </summary>
    private static readonly string Png = WriteFile([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3]);

    [Fact]
    public async Task AccountIsRegisteredLoggedInUploadsAndLogsOut()
    {
        var cloud = new CloudAccountService();
        // A fresh Guid in "N" form (32 hex digits) makes the email unique, so registration cannot
        // collide with accounts from earlier runs.
        var email = $"{Guid.NewGuid():N}@example.test";
        Assert.Equal("Skinny", await cloud.RegisterAsync(Api, email, "Skinny", "secret"));
        var taken = await Assert.ThrowsAsync<InvalidOperationException>(() => cloud.RegisterAsync(Api, email, "Other", "secret"));
        Assert.Equal("Этот email уже зарегистрирован.", taken.Message);
        // The trailing slash on the base address still reaches the server, which is why the
        // wrong-password message comes back.
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => cloud.LoginAsync(Api + "/", email, "wrong"));
        Assert.Equal("Неверный email или пароль.", wrong.Message);

        Assert.Equal("Skinny", await cloud.LoginAsync(Api, email, "secret"));
        await cloud.UploadPngAsync(Api, "skin", Png);
        await cloud.UploadPngAsync(Api, "cape", Png);
        await cloud.LogoutAsync(Api);

        Assert.Null(cloud.AccessToken);
        Assert.Null(cloud.Username);
    }

    [Fact]
    public async Task UploadNeedsATokenAndAPng()
    {
        var cloud = new CloudAccountService();
        var noToken = await Assert.ThrowsAsync<InvalidOperationException>(() => cloud.UploadPngAsync(Api, "skin", Png));
        Assert.Equal("Сначала войдите в SolroMex.", noToken.Message);
        await cloud.RegisterAsync(Api, $"{Guid.NewGuid():N}@example.test", "Caped", "secret");

        var notPng = await Assert.ThrowsAsync<InvalidOperationException>(() => cloud.UploadPngAsync(Api, "cape", WriteFile("GIF89a-not-a-png"u8.ToArray())));
        Assert.Equal("Файл не является PNG.", notPng.Message);
        // "hat" is not an accepted upload kind, so the call throws ArgumentOutOfRangeException.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => cloud.UploadPngAsync(Api, "hat", Png));
        // An http address other than the test API is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => cloud.UploadPngAsync("http://cloud.example.test", "skin", Png));
    }
}
