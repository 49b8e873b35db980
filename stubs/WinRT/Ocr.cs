// Stands in for the WinRT Windows.Media.Ocr namespace and the WeChatOcr package: TileWindow.BoxCards.cs only imports them, and neither exists for net48 on Linux.
namespace Windows.Media.Ocr { }

namespace WeChatOcr { }
