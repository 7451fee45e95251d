/*
 * Checks that memo text encrypted with a key derived from a password and user id opens only with
 * that same key. It also checks that KeyStoreService accepts a first key, refuses a different one
 * afterwards, and keeps a stored key on disk until it is cleared.
 */
using ElneRo.Services;
using Xunit;

namespace ElneRo.Tests;

public class CryptoTests
{
    [Fact]
    public void EncryptedMemoOpensOnlyWithTheSameKey()
    {
        var key = CryptoService.DeriveKey("password1", "user-1");
        var sealedText = CryptoService.Encrypt(key, "회의 메모 #1");

        Assert.DoesNotContain("회의", sealedText);
        Assert.Equal("회의 메모 #1", CryptoService.Decrypt(key, sealedText));
        // A key from a different password must fail to decrypt, and any exception type counts.
        Assert.ThrowsAny<Exception>(() => CryptoService.Decrypt(CryptoService.DeriveKey("password2", "user-1"), sealedText));
    }

    [Fact]
    public void KeyStoreVerifiesLaterKeysAgainstTheStoredOne()
    {
        var store = new KeyStoreService();
        var userId = "user-" + Guid.NewGuid().ToString("N");
        var right = CryptoService.DeriveKey("password1", userId);

        // With nothing stored yet, any key verifies.
        Assert.True(store.VerifyKey(right, userId));
        store.StoreKey(right, userId);
        Assert.False(store.VerifyKey(CryptoService.DeriveKey("other", userId), userId));

        store.ClearKey();
        Assert.Null(store.GetKey());
        // ClearKey also removes the copy on disk, so a new instance has nothing to load.
        Assert.False(new KeyStoreService().LoadKeyFromDisk());

        store.StoreKey(right, userId);
        var reopened = new KeyStoreService();
        Assert.True(reopened.LoadKeyFromDisk());
        Assert.Equal(right, reopened.GetKey());
    }
}
