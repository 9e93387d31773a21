using System;
using System.Collections.Generic;
using System.Diagnostics;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Networking;

/// <summary>
/// Paged cargo/hold snapshot received from the server.
/// </summary>
public sealed class ClientInventoryState
{
    public const double ReplyTimeoutSeconds = 5.0;
    private readonly List<InventoryEntryPacket> _entries = new();
    private ushort _expectedPageIndex;
    /// <summary>
    /// Ids start at 1, and TryBeginTransfer reports 0 when no request began.
    /// </summary>
    private uint _nextRequestId = 1;
    private uint? _pendingTransferRequestId;
    private long _transferStartedTimestamp;
    private long _pageWaitStartedTimestamp;
    /// <summary>Current inventory entries after all received pages are assembled.</summary>
    public IReadOnlyList<InventoryEntryPacket> Entries => _entries;

    /// <summary>Whether a page request is in progress.</summary>
    public bool IsLoading { get; private set; }

    /// <summary>Whether the final page has been received.</summary>
    public bool IsComplete { get; private set; }

    /// <summary>Monotonic state version used to invalidate layout hints.</summary>
    public uint Version { get; private set; }

    /// <summary>The latest transfer result, or <see langword="null"/> when none has been received.</summary>
    public InventoryTransferResultPacket? LastTransferResult { get; private set; }

    /// <summary>Whether the local player is awaiting the server's authoritative transfer result.</summary>
    public bool HasPendingTransfer => _pendingTransferRequestId.HasValue;

    /// <summary>Whether the last transfer request expired before the server replied.</summary>
    public bool ReplyTimedOut { get; private set; }


    /// <summary>Clears current entries and waits for page index 0.</summary>
    public void BeginRefresh()
    {
        _entries.Clear();
        _expectedPageIndex = 0;
        IsLoading = true;
        IsComplete = false;
        // Timestamps are raw Stopwatch ticks, read back with Stopwatch.GetElapsedTime.
        _pageWaitStartedTimestamp = Stopwatch.GetTimestamp();
        Version++;
    }

    /// <summary>Applies a page only while it is the next expected page.</summary>
    public bool TryApplyPage(InventoryPagePacket page, out ushort nextPageIndex)
    {
        nextPageIndex = 0;
        // Pages that are out of order, duplicated, unrequested or without an entry array are
        // rejected without touching state.
        if (!IsLoading || page.PageIndex != _expectedPageIndex || page.Entries is null)
        {
            return false;
        }

        // Entries are appended before the continuation checks, so a rejected continuation relies
        // on Reset to discard them.
        _entries.AddRange(page.Entries);
        if (page.HasMore)
        {
            // A page after index 65535 would overflow the ushort, and an empty page still claims
            // more. Either aborts the load through Reset, which also drops any pending transfer
            // and its result.
            if (_expectedPageIndex == ushort.MaxValue || page.Entries.Length == 0)
            {
                Reset();
                return false;
            }

            _expectedPageIndex++;
            // The caller should request nextPageIndex. The timeout restarts for that page.
            nextPageIndex = _expectedPageIndex;
            _pageWaitStartedTimestamp = Stopwatch.GetTimestamp();
        }
        else
        {
            IsLoading = false;
            IsComplete = true;
            _pageWaitStartedTimestamp = 0;
        }

        Version++;
        return true;
    }


    /// <summary>Starts waiting for a server-authored inventory mutation result.</summary>
    public bool TryBeginTransfer(out uint requestId)
    {
        requestId = 0;
        // Only one transfer can be pending. A second begin fails and reports id 0.
        if (_pendingTransferRequestId.HasValue)
        {
            return false;
        }

        requestId = _nextRequestId++;
        _pendingTransferRequestId = requestId;
        _transferStartedTimestamp = Stopwatch.GetTimestamp();
        // The previous outcome is cleared so the state reflects only this request.
        LastTransferResult = null;
        ReplyTimedOut = false;
        Version++;
        return true;
    }

    /// <summary>Applies only the response to the currently pending request identifier.</summary>
    public bool TryApplyTransferResult(InventoryTransferResultPacket result)
    {
        // A late reply to an expired or cancelled request no longer matches the pending id and is
        // dropped.
        if (_pendingTransferRequestId is not uint requestId || result.RequestId != requestId)
        {
            return false;
        }

        _pendingTransferRequestId = null;
        _transferStartedTimestamp = 0;
        LastTransferResult = result;
        ReplyTimedOut = false;
        Version++;
        return true;
    }


    /// <summary>Cancels a pending transfer locally, for example when transmission cannot begin.</summary>
    public void CancelPendingTransfer()
    {
        // LastTransferResult and ReplyTimedOut are left unchanged.
        _pendingTransferRequestId = null;
        _transferStartedTimestamp = 0;
        Version++;
    }

    /// <summary>Expires an unanswered transfer or page request after <see cref="ReplyTimeoutSeconds"/>.</summary>
    public bool CheckReplyTimeout()
    {
        bool changed = false;
        // Transfer and page timeouts are independent. Both can expire in one call, with a single
        // Version bump.
        if (_pendingTransferRequestId is not null &&
            Stopwatch.GetElapsedTime(_transferStartedTimestamp).TotalSeconds >= ReplyTimeoutSeconds)
        {
            _pendingTransferRequestId = null;
            _transferStartedTimestamp = 0;
            ReplyTimedOut = true;
            changed = true;
        }

        if (IsLoading &&
            Stopwatch.GetElapsedTime(_pageWaitStartedTimestamp).TotalSeconds >= ReplyTimeoutSeconds)
        {
            // A timed-out load discards partial pages, leaving entries empty and IsComplete false
            // rather than showing a partial hold.
            _entries.Clear();
            _expectedPageIndex = 0;
            _pageWaitStartedTimestamp = 0;
            IsLoading = false;
            IsComplete = false;
            changed = true;
        }

        if (changed)
        {
            Version++;
        }

        return changed;
    }


    /// <summary>Clears inventory and pending transfer state.</summary>
    public void Reset()
    {
        _entries.Clear();
        _expectedPageIndex = 0;
        _pendingTransferRequestId = null;
        _transferStartedTimestamp = 0;
        _pageWaitStartedTimestamp = 0;
        LastTransferResult = null;
        ReplyTimedOut = false;
        IsLoading = false;
        IsComplete = false;
        Version++;
    }
}
