/*
 * Reads the device's phone contacts through the Android contacts provider and answers name and
 * photo lookups by phone number. LoadAllAsync builds one list holding at most one number per
 * contact and keeps it in memory until Invalidate drops it. ResolveNameAsync scans that list, so
 * its first call also triggers the load. GetPhotoBytesAsync runs its own two-step provider query
 * per number and memoises the outcome, misses included, in a separate dictionary that Invalidate
 * does not clear.
 */
using Android.Content;
using Android.Database;
using Android.Net;
using Android.Provider;
using JallaTec.Services;
using AndroidX.Core.Content;
using ContentPermission = Android.Content.PM.Permission;

namespace JallaTec.Platforms.Android.Services;

public class AndroidContactsService : IContactsService
{
    /// <summary>
    /// Loaded contact list; it is returned directly only while _cacheReady is true.
    /// </summary>
    private List<PhoneContact>? _cache;
    private bool _cacheReady;
    /// <summary>
    /// Bumped by each Invalidate call; a load compares the value it captured at start against this
    /// to tell whether its result is still current.
    /// </summary>
    private int _generation;

    /// <summary>
    /// Reports false instead of throwing when the permission check itself fails.
    /// </summary>
    public bool HasContactsPermission
    {
        get
        {
            try
            {
                return ContextCompat.CheckSelfPermission(
                    global::Android.App.Application.Context,
                    global::Android.Manifest.Permission.ReadContacts) == ContentPermission.Granted;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Returns the cached list at once when present; otherwise it queries on a thread-pool thread.
    /// Only a load that iterated the whole cursor stores its list, while every early return and the
    /// catch path hand back a list without caching it, so the next call queries again.
    /// </summary>
    public Task<IReadOnlyList<PhoneContact>> LoadAllAsync()
    {
        if (_cacheReady && _cache != null) return Task.FromResult<IReadOnlyList<PhoneContact>>(_cache);
        // Captured before the background work starts: a load that starts at 3 and finishes after
        // Invalidate moved the counter to 4 still returns its list but does not store it.
        var generation = _generation;

        return Task.Run<IReadOnlyList<PhoneContact>>(() =>
        {
            var list = new List<PhoneContact>();
            try
            {
                if (!HasContactsPermission)
                {
                    // Stay non-cached so a later permission grant + retry works.
                    return list;
                }
                var resolver = global::Android.App.Application.Context.ContentResolver;
                if (resolver == null) return list;

                // Query the phone data kind so we get display-name + number +
                // contact-id in one pass.
                var uri = ContactsContract.CommonDataKinds.Phone.ContentUri;
                var projection = new[]
                {
                    ContactsContract.CommonDataKinds.Phone.InterfaceConsts.ContactId,
                    ContactsContract.CommonDataKinds.Phone.InterfaceConsts.DisplayName,
                    ContactsContract.CommonDataKinds.Phone.Number,
                };

                // The sort order argument makes rows arrive by display name, so the built list is
                // ordered by name too.
                using (var cursor = resolver.Query(uri, projection, null, null, ContactsContract.CommonDataKinds.Phone.InterfaceConsts.DisplayName))
                {
                    if (cursor == null) return list;
                    int idxId = cursor.GetColumnIndex(ContactsContract.CommonDataKinds.Phone.InterfaceConsts.ContactId);
                    int idxName = cursor.GetColumnIndex(ContactsContract.CommonDataKinds.Phone.InterfaceConsts.DisplayName);
                    int idxNumber = cursor.GetColumnIndex(ContactsContract.CommonDataKinds.Phone.Number);

                    // Holds contact ids already added. A contact with several numbers yields
                    // several rows, and only its first row with a non-empty number is kept, so
                    // rows (7, empty), (7, 555), (7, 666) produce one entry with 555.
                    var seen = new HashSet<string>();
                    while (cursor.MoveToNext())
                    {
                        var id = cursor.GetString(idxId) ?? "";
                        if (string.IsNullOrEmpty(id)) continue;

                        var name = cursor.GetString(idxName) ?? "Unknown";
                        var number = cursor.GetString(idxNumber) ?? "";
                        if (string.IsNullOrEmpty(number) || !seen.Add(id)) continue;

                        // The number is only trimmed here; normalisation happens at lookup time.
                        list.Add(new PhoneContact(id, name, number.Trim()));
                    }
                }
            }
            catch
            {
                // Permission denied mid-process etc. Return whatever we have so far.
                return list;
            }

            // A load that Invalidate overtook leaves the cache empty.
            if (generation != _generation) return list;
            _cache = list;
            _cacheReady = true;
            return list;
        });
    }

    public void Invalidate()
    {
        _generation++;
        _cache = null;
        _cacheReady = false;
    }

    // Per-number photo cache, keyed by PolicyStore.NormaliseNumber so every
    // format of the same number shares one entry. A null entry means
    // "looked it up, nothing there" and is cached too.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte[]?> _photoCache = new();

    /// <summary>
    /// Linear scan comparing normalised forms, so differently formatted copies of one number match.
    /// Returns the first match's name in list order, or null for an empty input or no match.
    /// </summary>
    public async Task<string?> ResolveNameAsync(string number)
    {
        if (string.IsNullOrEmpty(number)) return null;
        var key = PolicyStore.NormaliseNumber(number);
        var all = await LoadAllAsync();
        return all.FirstOrDefault(c => PolicyStore.NormaliseNumber(c.PrimaryNumber) == key)?.DisplayName;
    }

    public Task<byte[]?> GetPhotoBytesAsync(string number)
    {
        if (string.IsNullOrEmpty(number)) return Task.FromResult<byte[]?>(null);

        // The cache key is the normalised number, while the provider lookup below uses the raw
        // string.
        var key = PolicyStore.NormaliseNumber(number);
        if (_photoCache.TryGetValue(key, out var cached))
            return Task.FromResult(cached);

        return Task.Run<byte[]?>(() =>
        {
            byte[]? result = null;
            try
            {
                if (!HasContactsPermission) return null; // not cached, so a later grant shows the photo

                var resolver = global::Android.App.Application.Context.ContentResolver;
                if (resolver == null) { _photoCache[key] = null; return null; }

                // PhoneLookup resolves an arbitrary number string to a contact id.
                var lookupUri = global::Android.Net.Uri.WithAppendedPath(ContactsContract.PhoneLookup.ContentFilterUri, global::Android.Net.Uri.Encode(number));
                long contactId = -1;
                using (var idCursor = resolver.Query(lookupUri, new[] { BaseColumns.Id }, null, null, null))
                {
                    if (idCursor != null && idCursor.MoveToFirst())
                        contactId = idCursor.GetLong(0);
                }
                // Zero, negative or absent ids mean no contact and are cached as a miss.
                if (contactId <= 0) { _photoCache[key] = null; return null; }

                var contactUri = ContentUris.WithAppendedId(ContactsContract.Contacts.ContentUri, contactId);
                // The true argument asks the provider for the high-resolution photo when one
                // exists.
                using (var stream = ContactsContract.Contacts.OpenContactPhotoInputStream(resolver, contactUri, true))
                {
                    if (stream == null) { _photoCache[key] = null; return null; }
                    using var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    result = ms.ToArray();
                    // An empty stream counts as no photo.
                    if (result.Length == 0) result = null;
                }
            }
            catch
            {
                result = null;
            }
            // Reached after a read or an exception, so failures are cached as misses too and this
            // instance will not retry that number.
            _photoCache[key] = result;
            return result;
        });
    }
}
