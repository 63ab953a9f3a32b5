/*
 * Plain data classes for UPnP content directory entries: containers, items carrying resources, and
 * description blocks that containers and items can both hold. They store values only and contain
 * no logic. GetThumbnails in the file manager builds one item per thumbnail, each with a single
 * resource.
 */
using System.Collections.Generic;

namespace Ralvirix.Telnezo.Common.DLNA.ContentsManager
{
	/// <summary>UPnPコンテナの情報を保持するクラスです。</summary>
	public class UPnPContainer
	{
		/// <summary>コンテナのID</summary>
		public string ContainerId { get; set; }

		/// <summary>コンテナの名前</summary>
		public string ContainerName { get; set; }

		/// <summary>コンテナのクラス名</summary>
		public string ContainerClass { get; set; }

		/// <summary>このコンテナの上位コンテナのIDです。RootコンテナのParentIDは「-1」です。</summary>
		public string ParentId { get; set; }

		/// <summary>このコンテナに格納されているコンテナ、アイテムの数</summary>
		public int ChildCount { get; set; }

		/// <summary>端末内の他のUPnPアプリケーションからアクセスできないときには、True</summary>
		public bool IsRestricted { get; set; }

		/// <summary>コンテナ内を検索してよいときは、True</summary>
		public bool IsSearchable { get; set; }

		/// <summary>コンテナ内のコンテナ、アイテムの説明</summary>
		public List<UPnPDesc> Desc { get; set; }
	}
	
	/// <summary>UPnPアイテムの情報を保持するクラスです。</summary>
	public class UPnPItem
	{
		/// <summary>
		/// One retrievable rendition of an item. The thumbnail listing sets ContentUrl,
		/// ResourceSize and ProtocolInfo but leaves ImportUri unset.
		/// </summary>
		public class UPnPRes
		{
			/// <summary>コンテンツのURIです。</summary>
			/// <remarks>http://{0}:{1}/Thumbnail/{2}/{pageId} ※0={ipAddress}, 1={port}, 2={DocumentId}</remarks>
			public string ContentUrl { get; set; }

			/// <summary>プロトコル情報です。</summary>
			/// <remarks>http-get:*:image/jpeg:* ※JPEGフォーマット限定</remarks>
			public string ProtocolInfo { get; set; }

			/// <summary>インポート用のURIです。</summary>
			public string ImportUri { get; set; }

			/// <summary>このリソースのバイト単位のサイズです。</summary>
			public long ResourceSize { get; set; }
		}

		/// <summary>アイテムのID</summary>
		public string ItemId { get; set; }

		/// <summary>アイテムの名前</summary>
		public string ItemName { get; set; }

		/// <summary>アイテムのクラス名</summary>
		public string ItemClass { get; set; }

		/// <summary>このアイテムの上位コンテナのIDです。アイテムがコンテナ内に無い場合は「-1」です。</summary>
		public string ParentId { get; set; }

		/// <summary>端末内の他のUPnPアプリケーションからアクセスできないときには、True</summary>
		public bool IsRestricted { get; set; }

		/// <summary>コンテンツのリソース</summary>
		public List<UPnPRes> Res { get; set; }

		/// <summary>このアイテムの説明</summary>
		public List<UPnPDesc> Desc { get; set; }
	}

	/// <summary>UPnPアイテム、UPnPコンテナに追加する説明の情報を保持するクラスです。</summary>
	public class UPnPDesc
	{
		/// <summary>DescのIDです。</summary>
		public string DescId { get; set; }

		/// <summary>名前空間＝名前空間識別子として原則的にURNを使います。</summary>
		///<example>http://upnp.org/specs/dm/dmprop/1</example>
		public string Namespace { get; set; }

		/// <summary>XMLの名前空間＝UPnPのXML名前空間を参照するのに用いるプレフィックスです。</summary>
		public string XmlNamespacePrefix { get; set; }

		/// <summary><see cref="XmlNamespacePrefix">XmlNamespacePrefix</see>が参照するXML名前空間です。</summary>
		public string XmlNamespace { get; set; }

		/// <summary>Descに格納する任意のコンテンツを文字列で指定します。</summary>
		public string Content { get; set; }
	}
}
