using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace VelteRix.Prototype.Services
{
    // ==================== Data Models ====================
    public enum ClipKind { Text, Image, Files, RichText, Color, Code }

    public sealed class ClipItem
    {
        /// <summary>
        /// A new 32-character hex id without dashes is generated for each item unless one is
        /// assigned.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public ClipKind Kind { get; set; }
        public string Text { get; set; } = "";
        public List<string> Files { get; set; } = new();
        public string? ImageFile { get; set; }       // Original image file
        public string? ThumbFile { get; set; }       // Thumbnail file
        public int ImageWidth { get; set; }          // Original dimensions (for aspect ratio)
        public int ImageHeight { get; set; }
        public string? HtmlFile { get; set; }        // Rich text HTML file
        public string? RtfFile { get; set; }         // Rich text RTF file
        /// <summary>
        /// Hash starts empty and is filled by code that builds the item.
        /// </summary>
        public string Hash { get; set; } = "";
        public DateTime Time { get; set; } = DateTime.Now;
        public DateTime LastUsed { get; set; } = DateTime.Now;
        public int UseCount { get; set; }
        public bool Pinned { get; set; }
        public string? OcrText { get; set; }         // OCR recognition results (image → searchable text)
        public string Source { get; set; } = "";   // Source app name
        public string SourcePath { get; set; } = "";   // Source app executable full path
        public bool Sensitive { get; set; }        // Sensitive content flag (password-like)
        /// <summary>
        /// Null means the item never expires.
        /// </summary>
        public DateTime? ExpiresAt { get; set; }     // Sensitive content self-destruct time
        public string? Language { get; set; }        // Text content programming language
    }

    public sealed class ClipBoard
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public string Color { get; set; } = "#5AC8FA";  // Tag color
        public int Sort { get; set; }                     // Sort order
        public bool IsSnippets { get; set; }              // Common messages board
    }

    // ==================== Settings ====================
    public sealed class ClipSettings
    {
        public bool Enabled { get; set; } = true;
        public string Layout { get; set; } = "shelf";
        /// <summary>
        /// Default limits: 30 days of history, at most 2000 items, of which at most 200 are images.
        /// </summary>
        public int RetentionDays { get; set; } = 30;
        public int MaxItems { get; set; } = 2000;
        public int MaxImages { get; set; } = 200;
        public bool RecordText { get; set; } = true;
        public bool RecordImages { get; set; } = true;
        public bool RecordFiles { get; set; } = true;

        public bool KeepRichText { get; set; } = true;   // Save rich text formatting (HTML)
        public bool OcrIndex { get; set; } = true;       // OCR text recognition for images
        public bool SensitiveProtect { get; set; } = true;
        /// <summary>
        /// Sensitive items expire this many minutes after capture when SensitiveProtect is on.
        /// </summary>
        public int SensitiveMinutes { get; set; } = 10;

        // ==== Privacy ====
        public List<string> ExcludedApps { get; set; } = new() { "KeePass", "KeePassXC", "1Password", "Bitwarden", "LastPass", "Dashlane", "Enpass" };
        public bool PlainTextByDefault { get; set; }         // Paste as plain text by default
        public string JoinSeparator { get; set; } = "\n";    // Multi select merge separator
        /// <summary>
        /// Null means recording is not paused.
        /// </summary>
        public DateTime? PausedUntil { get; set; }           // Pause recording until a certain time
    }
}
