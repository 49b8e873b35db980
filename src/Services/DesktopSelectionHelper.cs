using System.Runtime.InteropServices;

namespace VelteRix.Prototype.Services {
	/// <summary>
	/// Helpers to enumerate selected items on the Desktop (icon view).
	/// Returns full paths of all selected Desktop icons (files and folders).
	/// </summary>
	public static class DesktopSelectionHelper {
		// Cache for selected paths with short TTL to avoid repeated expensive COM calls.
		private static List<string>? _cache;
		private static DateTime _cacheTime = DateTime.MinValue;
		private static readonly object _cacheLock = new();
		private const int CacheTtlMs = 500; // milliseconds

		private const int SWC_DESKTOP = 0x0008;
		private const int SWFO_NEEDDISPATCH = 0x00000001;

		/// <summary>
		/// Public cached accessor for selected Desktop icon paths. Returns a copy to avoid accidental mutation.
		/// If the cache is fresh, returns cached value. Otherwise recomputes and updates cache.
		/// </summary>
		public static List<string> GetDesktopSelectedPathsCached() {
			lock (_cacheLock) {
				// Staleness is measured with the local wall clock, so a clock change can make an
				// entry look fresh or stale early; a cached empty list also counts as fresh.
				if (_cache != null && (DateTime.Now - _cacheTime).TotalMilliseconds < CacheTtlMs) {
					// A copy is returned so callers can change their list without altering the
					// cached one.
					return new List<string>(_cache);
				}
			}

			// synchronous recompute - update cache
			var paths = GetDesktopSelectedPaths();
			lock (_cacheLock) {
				_cache = paths;
				_cacheTime = DateTime.Now;
			}
			// The list just stored in the cache is returned as a copy as well.
			return new List<string>(paths);
		}
		/// <summary>
		/// Returns full paths of all selected items on the Desktop,
		/// read via ShellWindows: Desktop.Document.SelectedItems (true desktop icons).
		/// </summary>
		public static List<string> GetDesktopSelectedPaths() {
			var result = new List<string>();
			try {
				result = GetSelectionFromDesktop();
				return result;
			} catch (Exception) {
				return result;
			}
		}

		#region ShellWindows / Desktop (most accurate)

		/// <summary>
		/// Never throws: any failure yields whatever paths were gathered so far, possibly none.
		/// </summary>
		private static List<string> GetSelectionFromDesktop() {
			var paths = new List<string>();
			IShellWindows? shellWindows = null;
			object? folder = null;
			try {
				// Mono has no COM server (CreateInstance would end the process): treated as missing.
				var t = Type.GetType("Mono.Runtime") == null ? Type.GetTypeFromCLSID(CLSID_ShellWindows) : null;
				if (t == null)
					return paths;
				shellWindows = Activator.CreateInstance(t) as IShellWindows;
				if (shellWindows == null)
					return paths;

				// Find window containing the Desktop icon view using SWC_DESKTOP
				object empty = 0;
				object empty2 = 0;
				shellWindows.FindWindowSW(
					ref empty,
					ref empty2,
					SWC_DESKTOP,
					out _,        // hwnd
					SWFO_NEEDDISPATCH,
					out folder    // IDispatch of Desktop window
				);

				if (folder == null)
					return paths;

				// folder (ShellBrowserWindow) -> Document (IShellFolderViewDual3) -> SelectedItems()
				dynamic? shellBrowserWin = folder;
				CollectSelectedItems(shellBrowserWin, paths);
			} catch (Exception) {
				// ignore
			} finally {
				// The desktop dispatch object and ShellWindows are released here even when
				// collection fails partway.
				if (folder != null) {
					try { Marshal.ReleaseComObject(folder); } catch (Exception) { }
				}
				if (shellWindows != null) {
					try { Marshal.ReleaseComObject(shellWindows); } catch (Exception) { }
				}
			}

			return paths;
		}

		#endregion

		#region Fallback via Explorer windows

		/// <summary>
		/// Returns the selection of the first shell window whose selection holds at least one item
		/// that exists on disk; later windows are not read.
		/// </summary>
		private static List<string> GetSelectionFromExplorerWindows() {
			var paths = new List<string>();
			object? shellApp = null;
			object? windows = null;
			try {
				var t = Type.GetTypeFromProgID("Shell.Application");
				if (t == null)
					return paths;

				shellApp = Activator.CreateInstance(t);
				if (shellApp == null)
					return paths;

				dynamic app = shellApp!;
				windows = app.Windows();

				int count = (int)((dynamic)windows!).Count;
				for (int i = 0; i < count; i++) {
					object? win = null;
					try {
						win = ((dynamic)windows).Item(i);
						CollectSelectedItems(win!, paths);
						// if we found any selection, we can stop early
						if (paths.Count > 0)
							break;
					} catch (Exception) { } finally {
						if (win != null) {
							try { Marshal.ReleaseComObject(win); } catch (Exception) { }
						}
					}
				}
			} catch (Exception) {
				// ignore
			} finally {
				if (windows != null) {
					try { Marshal.ReleaseComObject(windows); } catch (Exception) { }
				}
				if (shellApp != null) {
					try { Marshal.ReleaseComObject(shellApp); } catch (Exception) { }
				}
			}

			return paths;
		}

		#endregion

		#region Common SelectedItems collector

		/// <summary>
		/// Adds the existing, distinct paths selected in the window's view to the result; items
		/// that throw or have no disk path are skipped one at a time.
		/// </summary>
		private static void CollectSelectedItems(object win, List<string> result) {
			object? doc = null;
			object? selectedItems = null;
			try {
				dynamic w = win;
				doc = w.Document;
				selectedItems = ((dynamic)doc!).SelectedItems();

				int count = (int)((dynamic)selectedItems!).Count;
				for (int i = 0; i < count; i++) {
					object? item = null;
					try {
						item = ((dynamic)selectedItems).Item(i);
						string? path = (string)((dynamic)item!).Path;
						if (!string.IsNullOrEmpty(path)) {
							// Accept existing file or folder on disk
							bool ok = System.IO.File.Exists(path) || System.IO.Directory.Exists(path);
							if (ok) {
								// Avoid duplicates
								if (!result.Contains(path, StringComparer.OrdinalIgnoreCase)) {
									result.Add(path);
								}
							}
						}
					} catch (Exception) {
						// ignore invalid items (e.g. virtual items without filesystem path)
					} finally {
						if (item != null) {
							try { Marshal.ReleaseComObject(item); } catch (Exception) { }
						}
					}
				}
			} catch (Exception) {
				// ignore
			} finally {
				if (selectedItems != null) {
					try { Marshal.ReleaseComObject(selectedItems); } catch (Exception) { }
				}
				if (doc != null) {
					try { Marshal.ReleaseComObject(doc); } catch (Exception) { }
				}
			}
		}

		#endregion

		#region COM Interfaces

		private static readonly Guid CLSID_ShellWindows = new("9BA05972-F6A8-11CF-A442-00A0C90A8F39");

		/// <summary>
		/// The declaration order mirrors the interface's vtable: the four IDispatch slots come
		/// first so every later method lands on its slot; reordering or removing any entry shifts
		/// the calls onto the wrong methods.
		/// </summary>
		[ComImport]
		[Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IShellWindows {
			void GetTypeInfoCount(out uint pctinfo);
			void GetTypeInfo(uint iTInfo, uint lcid, out IntPtr ppTInfo);
			void GetIDsOfNames(ref Guid riid, IntPtr rgszNames, uint cNames, uint lcid, IntPtr rgDispId);
			void Invoke(int dispIdMember, ref Guid riid, uint lcid, ushort wFlags, IntPtr pDispParams, IntPtr pVarResult, IntPtr pExcepInfo, IntPtr puArgErr);

			void get_Count(out int count);
			void Item(object index, [MarshalAs(UnmanagedType.IDispatch)] out object folder);

			void _NewEnum([MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

			void Register([MarshalAs(UnmanagedType.IDispatch)] object pid, int hWnd, int swClass, out int plCookie);
			void RegisterPending(int lThreadId, ref object pvarloc, ref object pvarlocRoot, int swClass, out int plCookie);
			void Revoke(int lCookie);

			void OnNavigate(int lCookie, ref object pvarLoc);
			void OnActivated(int lCookie, bool fActive);

			void FindWindowSW(
				ref object pvarLoc,
				ref object pvarLocRoot,
				int swClass,
				out int phwnd,
				int swfwOptions,
				[MarshalAs(UnmanagedType.IDispatch)] out object ppdispOut
			);

			void OnCreated(int lCookie, [MarshalAs(UnmanagedType.IUnknown)] object punk);
			void ProcessAttachDetach(bool fAttach);
		}

		#endregion
	}
}
