using System;
using System.Collections.Generic;

namespace TorvoLia
{
    // Một "bộ máy" trả lời cho một phiên chat: ClaudeCli (Claude Code), ClaudeApi (khóa API), DemoBackend (chế độ thử).
    // Send chạy trọn một lượt (chặn tới khi xong) và phát sự kiện qua send: delta / tool / info / error, cuối cùng done.
    // Stop được gọi từ luồng khác (/stop) khi Send đang chạy. Snapshot / Restore giữ hội thoại qua lần mở lại.
    internal interface IChatBackend : IDisposable
    {
        void Send(string text, List<object> attachments, Action<Dictionary<string, object>> send);
        void Stop();
        object Snapshot();
        void Restore(object state, string recap);
    }
}
