using FenneVio.Core;

namespace FenneVio.Service;

/// <summary>Vault maintenance run from the command line while no host is running.</summary>
internal static class SubscriptionMaintenance
{
    /// <summary>
    /// Clears the saved subscription and keeps the device id. With more than one subscription the
    /// user must choose in the app which one to remove.
    /// </summary>
    public static async Task ForgetAsync(string directory)
    {
        var vault = new EncryptedVault(directory);
        var document = await vault.LoadAsync(CancellationToken.None);
        if (document.Sources.Count > 1)
            throw new ClientFault("SUBSCRIPTION_SELECTION_REQUIRED", "Выберите в приложении, какую подписку удалить.");
        document.Sources.Clear();
        await vault.SaveAsync(document, CancellationToken.None);
    }
}
