/*
 * Unlocks the encrypted key store by password or PIN. Both commands derive a key from the input
 * and the user id, check it with VerifyKey, store it and raise UnlockSuccess with the key bytes,
 * while IsLoading and ErrorMessage frame each attempt. The PIN path derives on a worker thread and
 * uses that key to decrypt a stored Base64 PIN key; any failure there shows as a wrong PIN, adds
 * one to the saved fail count and raises PinError.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElneRo.Services;

namespace ElneRo.ViewModels;

public partial class UnlockViewModel : ObservableObject
{
    private readonly SupabaseService _supabase;
    private readonly KeyStoreService _keyStore;

    public event Action<byte[]>? UnlockSuccess;
    public event Action? PinError;

    /// <summary>
    /// Read from the service on each access; no change notification is raised for it.
    /// </summary>
    public bool HasPin => _supabase.HasPin();
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _errorMessage = "";

    public UnlockViewModel(SupabaseService supabase, KeyStoreService keyStore)
    {
        _supabase = supabase;
        _keyStore = keyStore;
    }

    /// <summary>PIN으로 잠금을 푼다. 실패는 어떤 경로든 한 차례로 센다.</summary>
    [RelayCommand]
    private async Task UnlockWithPin(string pin)
    {
        ErrorMessage = "";
        IsLoading = true;
        try
        {
            // A missing session or unset PIN also lands in the catch and counts as a failed
            // attempt.
            var userId = _supabase.UserId ?? throw new Exception("세션이 없습니다.");

            var encryptedPinKey = _supabase.GetPinKey() ?? throw new Exception("PIN이 설정되지 않았습니다.");
            // PBKDF2는 UI 스레드에서 돌리지 않는다.
            var pinKeyBytes = Convert.FromBase64String(Services.CryptoService.Decrypt(
                await Task.Run(() => Services.CryptoService.DeriveKey(pin, userId)), encryptedPinKey));

            // 열쇠를 검증한 뒤에만 연다.
            if (!_keyStore.VerifyKey(pinKeyBytes, userId))
                throw new Exception("PIN이 올바르지 않습니다.");

            // 판정이 난 뒤에 잠금 기록을 되돌린다.
            Services.SettingsService.ResetPinLockout();

            // Stores the decrypted PIN key, not the key derived from the PIN.
            _keyStore.StoreKey(pinKeyBytes, userId);
            UnlockSuccess?.Invoke(pinKeyBytes);
        }
        catch
        {
            ErrorMessage = "PIN이 올바르지 않습니다.";
            // VerifyKey false 경로와 예외 경로 모두 시도 횟수 누적.
            Services.SettingsService.SavePinFailCount(
                Services.SettingsService.LoadPinFailCount() + 1);
            PinError?.Invoke();
        }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Derives on the calling thread, shows the exception text itself and leaves the PIN fail count
    /// alone.
    /// </summary>
    [RelayCommand]
    private void Unlock()
    {
        ErrorMessage = "";
        IsLoading = true;
        try
        {
            var userId = _supabase.UserId ?? throw new Exception("세션이 없습니다. 다시 로그인해주세요.");
            var keyBytes = CryptoService.DeriveKey(Password, userId);
            if (!_keyStore.VerifyKey(keyBytes, userId))
                throw new Exception("비밀번호가 올바르지 않습니다.");

            _keyStore.StoreKey(keyBytes, userId);
            UnlockSuccess?.Invoke(keyBytes);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally { IsLoading = false; }
    }
}
