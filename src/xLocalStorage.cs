/*
 * Keeps a news reader's offline state in the application's isolated storage under one folder:
 * cached articles, read marks and favorites in one XML file, and downloaded images with an XML
 * index of them. The constructor loads both XML files into memory, and after that the three lists
 * and the image index are the working copy. Every method changes only memory, except the two Save
 * methods and the image file operations. SaveLocalXml rebuilds the whole local file from the
 * lists, and SaveImageXml writes the image index. The caller must invoke them for changes to
 * persist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Linq.Expressions;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using ImageTools;
using ImageTools.IO;
using ImageTools.Utils;
using System.IO.IsolatedStorage;
using System.Xml.Linq;

namespace NewsLive
{
	public class xLocalStorage
	{
		private const string rootDirectoryName = "NewsLive_localStorage";
		private const string rootLocalXmlName = "local.xml";
		private const string rootImageCacheXmlName = "cache.xml";
		private const string nameContent = "Content";

		private XDocument m_xdoc;
		private XDocument _docImageCache;
		/// <summary>
		/// The same stream field is reused for each open and save; each use closes it before
		/// returning.
		/// </summary>
		private IsolatedStorageFileStream isolatedLocalXmlFs;
		private IsolatedStorageFileStream isolatedImageXmlFs;

		private IsolatedStorageFile isolatedRoot
		{
			// A store is requested anew on every access, so no handle is held between calls.
			get { return IsolatedStorageFile.GetUserStoreForApplication(); }
		}

		private List<NewsLive.DataInformaton.ItemInformation> _localItems;
		private List<NewsLive.DataInformaton.ReadItemInformation> _localReaded;
		private List<NewsLive.DataInformaton.FavoritesInformation> _localFavs;

		/// <summary>
		/// Each of the two files is loaded separately, and a missing or unreadable file is replaced
		/// by an empty document, so construction does not fail on corrupt XML. An unreadable local
		/// file is deleted and rewritten empty, but an unreadable image index is only replaced in
		/// memory until SaveImageXml runs.
		/// </summary>
		public xLocalStorage()
		{
			//Если нет папки, создаем папку
			if (!isolatedRoot.DirectoryExists(rootDirectoryName))
			{
				isolatedRoot.CreateDirectory(rootDirectoryName);
			}

			//Если нет файла, создаем пустой xml
			if (!isolatedRoot.FileExists(Path.Combine(rootDirectoryName, rootLocalXmlName)))
			{
				// CreateLocalXml also creates the three empty lists, which is why this branch
				// skips the filling below.
				CreateLocalXml();
			}
			else
			{
				//Указываем на последний использованный файл
				try
				{
					isolatedLocalXmlFs = isolatedRoot.OpenFile(Path.Combine(rootDirectoryName, rootLocalXmlName), FileMode.Open, FileAccess.ReadWrite);
					m_xdoc = XDocument.Load(isolatedLocalXmlFs);
					isolatedLocalXmlFs.Close();
				}
				catch (Exception)
				{
					try
					{
						isolatedLocalXmlFs.Close();
					}
					catch { }
					// After recreation m_xdoc holds an empty Content element, so the filling below
					// produces empty lists rather than throwing.
					CreateLocalXml();
				}

				//Заполняем локальные элементы
				_localItems = new List<DataInformaton.ItemInformation>();
				_localItems.AddRange(m_xdoc.Root.Element(nameContent).Elements("Item").Select(q => new DataInformaton.ItemInformation(q)));
				_localReaded = new List<DataInformaton.ReadItemInformation>();
				_localReaded.AddRange(m_xdoc.Root.Element(nameContent).Elements("Read").Select(q => new DataInformaton.ReadItemInformation(q)));
				_localFavs = new List<DataInformaton.FavoritesInformation>();
				_localFavs.AddRange(m_xdoc.Root.Element(nameContent).Elements("Fav").Select(q => new DataInformaton.FavoritesInformation(q)));
			}

			//Загружаем кэш для картинок
			if (!isolatedRoot.FileExists(Path.Combine(rootDirectoryName, rootImageCacheXmlName)))
			{
				_docImageCache = new XDocument(
					new XDeclaration("1.0", "utf-8", "yes"), new XElement("root"));
			}
			else
			{
				isolatedImageXmlFs = isolatedRoot.OpenFile(Path.Combine(rootDirectoryName, rootImageCacheXmlName), FileMode.Open, FileAccess.ReadWrite);
				try
				{
					_docImageCache = XDocument.Load(isolatedImageXmlFs);
					isolatedImageXmlFs.Close();
				}
				catch
				{
					_docImageCache = new XDocument(
						new XDeclaration("1.0", "utf-8", "yes"), new XElement("root"));
				}
				isolatedImageXmlFs.Close();
			}
		}

		/// <summary>
		/// Resets the local document and lists to empty and writes the file at once, leaving a root
		/// with one empty Content child.
		/// </summary>
		private void CreateLocalXml()
		{
			if (isolatedRoot.FileExists(Path.Combine(rootDirectoryName, rootLocalXmlName)))
			{
				isolatedRoot.DeleteFile(Path.Combine(rootDirectoryName, rootLocalXmlName));
			}

			m_xdoc = new XDocument(
				new XDeclaration("1.0", "utf-8", "yes"),
				new XElement("root", new XElement(nameContent))
			);

			_localItems = new List<DataInformaton.ItemInformation>();
			_localReaded = new List<DataInformaton.ReadItemInformation>();
			_localFavs = new List<DataInformaton.FavoritesInformation>();
			SaveLocalXml();
		}

		/// <summary>
		/// The file is deleted and then created with CreateNew, so the delete must come first or
		/// the create would throw.
		/// </summary>
		public void SaveLocalXml()
		{
			if (isolatedRoot.FileExists(Path.Combine(rootDirectoryName, rootLocalXmlName)))
			{
				isolatedRoot.DeleteFile(Path.Combine(rootDirectoryName, rootLocalXmlName));
			}

			//Получаем корень
			m_xdoc.Root.Element(nameContent).RemoveNodes();

			XElement c = m_xdoc.Root.Element(nameContent);
			c.Add(_localItems.Select(q => q.ToXElement()));
			c.Add(_localReaded.Select(q => q.ToXElement()));
			// Favorites are kept if added, or if removed but not yet synced; a removal that is
			// already synced is dropped from the file. The written entries are ordered newest
			// addTime first.
			c.Add(_localFavs.Where(q => q.IsAdd || ((!q.Sync) && !q.IsAdd)).OrderByDescending(q => q.addTime).Select(q => q.ToXElement()));

			isolatedLocalXmlFs = new IsolatedStorageFileStream(Path.Combine(rootDirectoryName, rootLocalXmlName), FileMode.CreateNew, isolatedRoot);
			m_xdoc.Save(isolatedLocalXmlFs);
			isolatedLocalXmlFs.Close();
		}

		#region Read/Favorite
		/// <summary>
		/// Получает информацию о том был ли item прочтен
		/// </summary>
		public Boolean IsReaded(NewsLive.DataInformaton.ItemInformation item)
		{
			// Matches on Link only, so any number of read entries for one link still gives true.
			return _localReaded.Where(w => w.Link == item.Link).FirstOrDefault() != null;
		}

		public void SetReaded(NewsLive.DataInformaton.ItemInformation item)
		{
			// Adds an entry on every call without checking for an existing one with the same link.
			_localReaded.Add(new DataInformaton.ReadItemInformation() { Link = item.Link, addTime = DateTime.Now });
		}

		/// <summary>
		/// Если не существует возвращает MinValue
		/// </summary>
		public DateTime GetFavoriteTime(NewsLive.DataInformaton.ItemInformation item)
		{
			var i = _localFavs.Where(w => w.Link == item.Link).FirstOrDefault();
			if (i != null) return i.addTime;
			else return DateTime.MinValue;
		}

		public Boolean IsFavorite(NewsLive.DataInformaton.ItemInformation item)
		{
			// Only entries with IsAdd set count; an unset favorite stays in the list with IsAdd
			// false until it is synced and saved.
			return _localFavs.Where(w => w.Link == item.Link && w.IsAdd).FirstOrDefault() != null;
		}

		/// <summary>
		/// Re-adding an unset favorite reuses its entry and refreshes addTime, and it is marked
		/// unsynced again.
		/// </summary>
		public void SetFavorite(NewsLive.DataInformaton.ItemInformation item)
		{
			var it = _localFavs.Where(w => w.Link == item.Link).FirstOrDefault();
			if (it == null)
			{
				_localFavs.Add(new DataInformaton.FavoritesInformation() { Link = item.Link, addTime = DateTime.Now, IsAdd = true, Sync = false });
			}
			else
			{
				it.IsAdd = true;
				it.addTime = DateTime.Now;
				it.Sync = false;
			}
		}

		public void UnsetFavorite(NewsLive.DataInformaton.ItemInformation item)
		{
			var it = _localFavs.Where(w => w.Link == item.Link).FirstOrDefault();
			if (it != null)
			{
				it.IsAdd = false;
				it.Sync = false;
			}
		}
		#endregion

		public void SaveImageXml()
		{
			if (isolatedRoot.FileExists(Path.Combine(rootDirectoryName, rootImageCacheXmlName)))
			{
				isolatedRoot.DeleteFile(Path.Combine(rootDirectoryName, rootImageCacheXmlName));
			}

			isolatedImageXmlFs = new IsolatedStorageFileStream(Path.Combine(rootDirectoryName, rootImageCacheXmlName), FileMode.CreateNew, isolatedRoot);
			_docImageCache.Save(isolatedImageXmlFs);
			isolatedImageXmlFs.Close();
		}

		/// <summary>
		/// Covers both pending additions and pending removals, told apart by IsAdd.
		/// </summary>
		public IEnumerable<NewsLive.DataInformaton.FavoritesInformation> GetUnsyncFavorite()
		{
			return _localFavs.Where(w => w.Sync == false);
		}

		/// <summary>
		/// Добавляет запись в локальный кэш
		/// </summary>
		public Int32 AddToLocal(NewsLive.DataInformaton.ItemInformation[] items)
		{
			if (items == null)
			{
				return 0;
			}
			Int32 count = 0;
			foreach (var item in items)
			{
				count++;
				Boolean needAdd = true;
				//Отсутствие в списке
				foreach (NewsLive.DataInformaton.ItemInformation local in _localItems)
				{
					if (local.Link == item.Link)
					{
						if (local.ContentXml.HasElements == false)
						{
							needAdd = true;
							// Removing during the foreach is tolerated only because the loop
							// breaks immediately after.
							_localItems.Remove(local);
							count--;
							break;
						}
						needAdd = false;
						break;
					}
				}

				if (needAdd)
				{
					_localItems.Add(item);
				}

			}
			// Keeps the list newest first, which GetNewItem and the Take calls below depend on.
			Resort();
			return count;
		}

		public Int32 AddToLocal(NewsLive.DataInformaton.ItemInformation items)
		{
			return AddToLocal(new DataInformaton.ItemInformation[] { items });
		}

		private void Resort()
		{
			_localItems = _localItems.OrderByDescending(query => query.pubDate).ToList();
		}

		public Int32 GetItemCount()
		{
			return _localItems.Count;
		}

		#region Выборки записей
		public IEnumerable<NewsLive.DataInformaton.ItemInformation> GetNewItem(Int32 number)
		{
			// Relies on the list already being sorted by pubDate descending.
			return _localItems.Select(query => query)
							.Take(number);
		}

		public IEnumerable<NewsLive.DataInformaton.ItemInformation> GetHotItem(Int32 number)
		{
			// Only items published in the last six hours relative to now qualify. They are ranked
			// by Hit, then pubDate, then ImageCount, and the result is materialized as an array.
			return _localItems.Where(query => query.pubDate > DateTime.Now.AddHours(-6))
							.OrderByDescending(query => query.Hit)
							.ThenByDescending(query => query.pubDate)
							.ThenByDescending(query => query.ImageCount)
							.Take(number)
							.ToArray();
		}

		public IEnumerable<NewsLive.DataInformaton.ItemInformation> GetCategoryItem(NewsLive.DataInformaton.CategoryInformation c, Int32 LimitEnd)
		{
			// A DisplayIndex of -1 makes the category match every item.
			return _localItems.Where(query => c.DisplayIndex == -1 || c.Name == query.Category)
							.Take(LimitEnd);
		}

		public IEnumerable<NewsLive.DataInformaton.ItemInformation> GetSourceItem(NewsLive.DataInformaton.SourceInformation s, Int32 LimitEnd)
		{
			return _localItems.Where(query => s.Name == query.Category || s.Name == query.Source)
							.Take(LimitEnd);
		}

		public IEnumerable<NewsLive.DataInformaton.ItemInformation> GetFavoriteItem()
		{
			// Filters on the item's own IsFavorite flag, not on the favorites list, and caps the
			// result at 100.
			return _localItems.Where(w => w.IsFavorite)
							.Take(100);
		}

		#endregion

		/// <summary>
		/// Replacing an existing item keeps its position without resorting; only an appended item
		/// triggers Resort.
		/// </summary>
		public void UpdateItemContent(NewsLive.DataInformaton.ItemInformation item)
		{
			for (Int32 i = 0; i < _localItems.Count; i++)
			{
				if (_localItems[i].Link == item.Link)
				{
					_localItems[i] = item;
					return;
				}
			}
			_localItems.Add(item);
			Resort();
		}

		public NewsLive.DataInformaton.ItemInformation GetItemByLink(Uri link)
		{
			return _localItems.Where(q => q.Link == link).FirstOrDefault();
		}

		/// <summary>
		/// Удаляет все, кроме текущих идем в избранном
		/// </summary>
		public Int64 DeleteAll()
		{
			Int64 sumSize = 0;
			_localItems = _localItems.Where(w => w.IsFavorite).ToList();
			_localReaded = new List<DataInformaton.ReadItemInformation>();

			foreach (var xml in _docImageCache.Root.Elements("file"))
			{
				if (xml.Element("local") != null)
				{
					var fileName = xml.Element("local").Value;
					if (xml.Element("local").Attribute("size") != null)
					{
						sumSize += Convert.ToInt64(xml.Element("local").Attribute("size").Value);
					}

					if (isolatedRoot.FileExists(Path.Combine(rootDirectoryName, fileName)))
					{
						isolatedRoot.DeleteFile(Path.Combine(rootDirectoryName, fileName));
					}
				}
			}
			// The changes to lists and index stay in memory until SaveLocalXml and SaveImageXml
			// are called.
			_docImageCache.Root.RemoveNodes();

			// GetFileNames returns bare names, so each is combined with the folder again. Every
			// file whose name does not end in "xml" is deleted, which spares the two index files.
			foreach (var item in isolatedRoot.GetFileNames(Path.Combine(rootDirectoryName, "*")))
			{
				if (isolatedRoot.FileExists(Path.Combine(rootDirectoryName, item)))
				{
					if (!item.EndsWith("xml"))
					{
						isolatedRoot.DeleteFile(Path.Combine(rootDirectoryName, item));
					}
				}
			}
			return sumSize;
		}

		/// <summary>
		/// Sums the same size attributes that DeleteAll reports, without touching any file.
		/// </summary>
		public Int64 SummCache()
		{
			Int64 sumSize = 0;

			foreach (var xml in _docImageCache.Root.Elements("file"))
			{
				if (xml.Element("local") != null)
				{
					if (xml.Element("local").Attribute("size") != null)
					{
						sumSize += Convert.ToInt64(xml.Element("local").Attribute("size").Value);
					}
				}
			}
			return sumSize;
		}

		/// <summary>
		/// Удаляет из кэша статьи, подписка на которые отсутствует
		/// </summary>
		public void DeleteNotSubscribe()
		{
			// An item survives if its Category matches some subscription's Name and its Source
			// appears in any subscription's sources; the two need not be the same subscription.
			_localItems = _localItems.Where(q => xSetting.Subscribe.Where(w => w.Name == q.Category).Count() > 0 &&
						xSetting.Subscribe.Where(w => w.SubscribeSource.Where(w2 => w2.Name == q.Source).Count() > 0).Count() > 0
				).ToList();
		}

		/// <summary>
		/// Сохраняет картинку в кэш
		/// </summary>
		public void SaveImageToCache(Uri url, Stream image)
		{
			if (url == null || image == null || !image.CanRead) return;
			var fileName = Uri.EscapeDataString(url.ToString() + ".jpg");
			try
			{
				// Setting Position requires a seekable stream; a stream that is not seekable
				// throws here, and the outer catch leaves nothing saved.
				image.Position = 0;
				byte[] buffer = new byte[1024];
				int c = 0;

				//Удаление при перезаписи
				if (isolatedRoot.FileExists(Path.Combine(rootDirectoryName, fileName)))
				{
					isolatedRoot.DeleteFile(Path.Combine(rootDirectoryName, fileName));
				}

				var f = isolatedRoot.OpenFile(Path.Combine(rootDirectoryName, fileName), FileMode.CreateNew);
				// Copies in 1024-byte chunks until Read returns 0; a read error ends the copy and
				// keeps whatever was already written.
				do
				{
					try
					{
						c = image.Read(buffer, 0, 1024);
						if (c > 0) f.Write(buffer, 0, c);
					}
					catch
					{
						break;
					}
				}
				while (c > 0);


				f.Close();

				// An entry already listed for the URL is replaced, so its size counts once. The size
				// recorded is the whole stream length.
				_docImageCache.Root.Elements("file").Where(w => w.Element("remote") != null && w.Element("remote").Value == url.ToString()).Remove();
				_docImageCache.Root.Add(new XElement("file",
					new XElement("remote", url.ToString()),
					new XElement("local", fileName, new XAttribute("size", image.Length))
					));
			}
			catch { }
		}

		/// <summary>
		/// Загружает картинку из кэша. Если нет возвращает Null
		/// </summary>
		public Stream LoadImageFromCache(Uri url)
		{
			// Uses the same file-name scheme as SaveImageToCache, so both resolve a URL to the
			// same file.
			var fileName = Uri.EscapeDataString(url.ToString() + ".jpg");
			try
			{
				if (isolatedRoot.FileExists(Path.Combine(rootDirectoryName, fileName)))
				{
					// A file found without an index entry is indexed here without a size
					// attribute, so it counts as zero in SummCache and DeleteAll.
					if ((from w in _docImageCache.Root.Elements("file")
						 where w.Element("remote") != null && w.Element("remote").Value == url.ToString()
						 select w).Count() == 0)
					{
						_docImageCache.Root.Add(new XElement("file",
						new XElement("remote", url.ToString()), new XElement("local", fileName))
						);
					}


					var f = isolatedRoot.OpenFile(Path.Combine(rootDirectoryName, fileName), FileMode.Open);
					// The whole file is read into memory and closed before returning, so the
					// caller gets a MemoryStream with no open storage handle.
					byte[] b = new byte[f.Length];
					f.Read(b, 0, b.Length);
					f.Close();

					return new MemoryStream(b);
				}
			}
			catch { return null; }
			return null;
		}

		/// <summary>
		/// Проверяет существует ли изображение в кэше
		/// </summary>
		public Boolean ExistsImageCache(Uri url)
		{
			var fileName = Uri.EscapeDataString(url.ToString() + ".jpg");
			if (isolatedRoot.FileExists(Path.Combine(rootDirectoryName, fileName)))
			{
				if ((from w in _docImageCache.Root.Elements("file")
					 where w.Element("remote") != null && w.Element("remote").Value == url.ToString()
					 select w).Count() > 0)
				{
					return true;
				}
			}
			return false;
		}
	}
}
