/*
 * Records the results of a finished run, shows them as a results screen over the main menu, and
 * builds that screen's carved artwork from images embedded in the assembly. RunSummary.Capture
 * copies the per-biome stats and sets Pending; Show then hides the menu dialog through a
 * CanvasGroup, builds a panel with SagaArt.Shell and fills its labels from those rows; Hide
 * restores the saved CanvasGroup values and destroys the panel. SagaArt keeps loaded textures and
 * cut sprites in static dictionaries until Dispose destroys them. SagaFit rescales a shell
 * whenever its parent's size changes. The Run* classes are plain data holders with no behaviour of
 * their own.
 */
#pragma warning disable CS0169
#pragma warning disable CS0618
#pragma warning disable CS0414
#nullable disable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OdinsTrials
{
	internal sealed class RunEffect
	{
		public string Name;
		public Dictionary<string,string> Fields = new Dictionary<string,string>();
	}
	internal sealed class RunCreature
	{
		public string Prefab;
		public int Level;
		public bool Boss;
		public float Health;
		public float MaxHealth;
		/// <summary>
		/// Slot and Kind both start at -1 rather than 0.
		/// </summary>
		public int Slot = -1, Kind = -1;
		public List<RunEffect> Effects = new List<RunEffect>();
		public float[] Position;
		public float[] Rotation;
	}
	internal sealed class RunEssence
	{
		public long User;
		public uint Id;
		public int Xp;
		public float Born;
		public bool Final;
		public float[] Position;
	}
	internal sealed class RunEncounter
	{
		public int NorthRosterRevision;
		public byte[] States;
		public float Age, NextPack, Broadcast, PickupCheck;
		public int Pack, Ticket, MemberXp, BossRewards;
		public bool BossDefeated;
		public string NorthernPhase;
		public DirectorState Director;
		public List<RunCreature> Creatures = new List<RunCreature>();
		public List<RunEssence> Essence = new List<RunEssence>();
	}
	internal sealed class RunChest
	{
		public int Key;
		public byte[] Inventory;
		public float[] Position,Rotation;
	}
	internal sealed class RunDrop
	{
		public byte[] Inventory;
		public float[] Position,Rotation;
	}
	/// <summary>
	/// Holds the results screen in static fields, so only one panel can exist at a time, and Show
	/// refuses to build a second one while panel is set.
	/// </summary>
	internal static class RunSummary
	{
		// The entire Saga result screen is one object.
		internal static bool Pending;
		/// <summary>
		/// Set by Show and cleared by Hide, so it is null whenever no panel is shown.
		/// </summary>
		internal static Button CloseButton;
		internal static List<BiomeRunStats> Rows = new List<BiomeRunStats>();
		static RectTransform panel;
		/// <summary>
		/// The menu dialog's CanvasGroup, plus its alpha, interactable and blocksRaycasts values
		/// from before Show hid it; Hide writes those values back.
		/// </summary>
		static CanvasGroup underlying;
		static float alpha; static bool interact, raycast;
		static bool won;
		/// <summary>
		/// Uses Unity's object-to-bool conversion, so a destroyed panel reads as not visible even
		/// before the field is cleared.
		/// </summary>
		internal static bool Visible { get { return panel; } }
		/// <summary>
		/// Formats seconds as two-digit minutes and seconds, e.g. 125 gives "02:05". Minutes are
		/// not capped at 59, so 3725 gives "62:05".
		/// </summary>
		internal static string TimeText(int seconds)
		{
			int minutes=seconds/60;
			return minutes.ToString("00")+":"+(seconds%60).ToString("00");
		}
		internal static void Capture(List<BiomeRunStats> values,bool win)
		{
			// Any open screen is torn down before the rows are replaced. A null list becomes an
			// empty one, which Show renders as dashes and "Not reached" rows.
			Hide();
			// Copy every included row now; this is the frozen record for the
			// complete run, including Hard Mode and Skipped entries.
			Rows = values==null ? new List<BiomeRunStats>() : values.Select(r=>r.Copy()).ToList();
			won=win; Pending=true;
		}
		internal static void Clear()
		{
			// Rows is always a list made here, so clearing it leaves the caller's list untouched.
			Hide(); Pending=false; Rows.Clear();
		}
		static TMP_Text Label(TMP_Text font,string name,string text,int size,float x,float y,float width,float height=30)
		{
			// fontSizeMin is set after SagaArt.Label sets its own 70% floor, so labels here can
			// only shrink to 85% of size, e.g. 18 gives 15.3.
			TMP_Text label=SagaArt.Label(panel,font,name,text,size,new Vector2(width,height),SagaArt.Point(x,y),SagaArt.Cream);
			label.fontSizeMin=size*0.85f;
			return label;
		}
		internal static void Show(Menu menu)
		{
			// Returns when a panel already exists or nothing is pending, so repeated calls never
			// stack panels.
			if(panel||!Pending)return;
			Transform original=menu.m_menuDialog;
			// When the menu has no dialog, the panel goes beside the continue button instead, and
			// no CanvasGroup is saved or changed.
			Transform parent=original?original.parent:menu.m_continueButton.transform.parent;
			// Hide the usual main menu while preserving its layout.
			if(original)
			{
				// A CanvasGroup is added if the dialog has none, so hiding and restoring always
				// work through the same component.
				underlying=original.GetComponent<CanvasGroup>()??original.gameObject.AddComponent<CanvasGroup>();
				alpha=underlying.alpha;interact=underlying.interactable;raycast=underlying.blocksRaycasts;
				underlying.alpha=0; underlying.interactable=false; underlying.blocksRaycasts=false;
			}
			panel=SagaArt.Shell("OdinsTrials_RunSummary",parent,"RUN RESULTS");
			TMP_Text font=menu.m_continueButton.GetComponentInChildren<TMP_Text>(true);
			// Every field is generated from the frozen rows.
			string title=Rows.Any(r=>r.Skipped)?"TEST RUN":won?"RUN COMPLETE":"RUN ENDED";
			// A Skipped row in any biome marks a test run, whatever the win flag says.
			Label(font,"Results title",title,25,836,281,220,40).color=SagaArt.Gold;
			// Hard Mode and doubled spawns are flagged if any one row has them. Kills and seconds
			// are summed over every row.
			Label(font,"Run context",(Rows.Any(r=>r.HardMode)?"Hard":"Normal")+(Rows.Any(r=>r.FastSpawns)?" • ×2 spawns":"")+"  •  "+Rows.Sum(r=>r.Killed)+" mobs  •  "+TimeText(Rows.Sum(r=>r.Seconds))+" active time",20,836,314,730);
			SagaArt.Picture(panel,"Biome blue linen","card",new Vector2(640,356),SagaArt.Point(836,517));
			Label(font,"Biomes","BIOME",18,644,375,180,30).color=SagaArt.Gold;
			Label(font,"Kills","MOBS",18,792,375,90,30).color=SagaArt.Gold;
			Label(font,"Time","TIME",18,892,375,80,30).color=SagaArt.Gold;
			Label(font,"Result","RESULT",18,1034,375,170,30).color=SagaArt.Gold;
			// Total first, then one row per biome.
			for(int i=-1;i<8;i++)
			{
				// The loop runs from i = -1 (the totals row) through biome 7. FirstOrDefault shows
				// only the first row for each biome, while the totals count every row.
				BiomeRunStats row=Rows.FirstOrDefault(r=>r.Biome==i);
				// Rows are spaced 28 units apart: i = -1 sits at 410, i = 0 at 438 and i = 7 at
				// 634.
				float y=410+(i+1)*28;
				// ArenaStage.Names needs at least eight entries, or this line throws for the later
				// biomes.
				string name=i<0?"All biomes":ArenaStage.Names[i];
				string kills=i<0?Rows.Sum(r=>r.Killed).ToString():row==null?"—":row.Killed+"/"+row.Total;
				string seconds=i<0?TimeText(Rows.Sum(r=>r.Seconds)):row==null?"—":TimeText(row.Seconds);
				// For a biome row, Skipped takes precedence over a boss kill, and only rows with
				// neither show their own Outcome text.
				string outcome=i<0?Rows.Count(r=>r.BossKilled)+" bosses defeated":row==null?"Not reached":row.Skipped?"Skipped":row.BossKilled?"Cleared":row.Outcome;
				Label(font,"Biome name "+i,name,18,644,y,180,30);
				Label(font,"Biome kills "+i,kills,17,792,y,90,30);
				Label(font,"Biome time "+i,seconds,17,892,y,80,30);
				Label(font,"Biome result "+i,outcome,17,1034,y,170,30);
			}
			// Clearing Pending before Hide keeps the screen from being shown again for the same
			// run, and only then is the menu's own close handler called.
			CloseButton=SagaArt.Button(panel,font,"OdinsTrials_CloseResults","CLOSE",new Vector2(312,72),SagaArt.Point(836,750),true,delegate{Pending=false;Hide();menu.OnClose();});
			// Turning navigation off keeps keyboard and gamepad focus on this button once it is
			// selected.
			CloseButton.navigation=new Navigation{mode=Navigation.Mode.None};
			CloseButton.Select();
		}
		internal static void Hide()
		{
			// The menu's original CanvasGroup values are restored before the panel goes away. Hide
			// is harmless when nothing is shown.
			if(underlying){underlying.alpha=alpha;underlying.interactable=interact;underlying.blocksRaycasts=raycast;}
			// Destroy is deferred to the end of the frame, so deactivating first removes the panel
			// from view at once.
			if(panel){panel.gameObject.SetActive(false);UnityEngine.Object.Destroy(panel.gameObject);}
			panel=null;underlying=null;CloseButton=null;
		}
		/// <summary>
		/// Pending is cleared only when a panel was actually visible, so a captured but not yet
		/// shown summary survives a Dismiss.
		/// </summary>
		internal static void Dismiss(){if(Visible)Pending=false;Hide();}
	}
	internal static class SagaArt
	{
		/// <summary>
		/// Both caches are keyed by asset name. Their lookups test the cached object with Unity's
		/// bool, so an entry that has been destroyed is rebuilt.
		/// </summary>
		static readonly Dictionary<string,Texture2D> textures=new Dictionary<string,Texture2D>();
		static readonly Dictionary<string,Sprite> sprites=new Dictionary<string,Sprite>();
		static TMP_FontAsset serif;
		internal static readonly Color Ink=new Color(.13f,.065f,.025f),Gold=new Color(1,.85f,.55f),Cream=new Color(1,.91f,.72f);
		internal static Texture2D Texture(string name)
		{
			Texture2D cached;
			if(textures.TryGetValue(name,out cached)&&cached)return cached;
			using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("OdinsTrials.Saga."+name+".png"))
			{
				if(stream==null)throw new FileNotFoundException("Missing embedded Saga artwork",name);
				byte[] data=new byte[stream.Length];
				int read=0;
				// Stream.Read may return fewer bytes than asked for, so reading repeats until the
				// buffer is full. It stops early if the stream ends.
				while(read<data.Length)
				{
					int length=stream.Read(data,read,data.Length-read);
					if(length<=0)break;
					read+=length;
				}
				// The 2x2 size is a placeholder that LoadImage replaces with the image's real
				// size. Passing true discards the CPU-side copy after upload.
				Texture2D texture=new Texture2D(2,2,TextureFormat.RGBA32,false);
				texture.name=name; texture.filterMode=FilterMode.Bilinear; texture.wrapMode=TextureWrapMode.Clamp;
				if(!texture.LoadImage(data,true))throw new InvalidDataException(name);
				textures[name]=texture;
				return texture;
			}
		}
		internal static Sprite Sprite(string name)
		{
			Sprite cached;
			if(sprites.TryGetValue(name,out cached)&&cached)return cached;
			// Pixel boxes in the source artwork, measured from its top-left corner.
			string tex="saga-atlas"; Rect r;
			switch(name)
			{
				case "header": r=new Rect(230,0,1210,326); break;
				case "crest": r=new Rect(405,0,864,177); break;
				case "left-banner": r=new Rect(230,326,139,130); break;
				case "right-banner": r=new Rect(1311,326,129,130); break;
				case "card": tex="saga-card-backgrounds"; r=new Rect(1513,28,515,653); break;
				case "footer": r=new Rect(402,761,877,123); break;
				case "footer-wood": r=new Rect(815,790,40,64); break;
				case "footer-top": r=new Rect(511,761,667,20); break;
				case "footer-bottom": r=new Rect(511,860,667,24); break;
				case "footer-left": r=new Rect(402,761,109,123); break;
				case "footer-right": r=new Rect(1178,761,101,123); break;
				case "button": r=new Rect(511,785,300,72); break;
				case "gold-button": r=new Rect(859,783,318,76); break;
				case "flourish": r=new Rect(685,894,72,29); break;
				// Any other name is a whole embedded image.
				default: tex=name; Texture2D t=Texture(tex); r=new Rect(0,0,t.width,t.height); break;
			}
			Texture2D image=Texture(tex);
			// Atlas boxes are measured down from the top, but Unity texture rects start at the
			// bottom, so y becomes height - y - h; the footer box (y 761, h 123) starts at height
			// - 884. Sprites are centred, at 100 pixels per unit.
			Sprite sprite=UnityEngine.Sprite.Create(image,new Rect(r.x,image.height-r.y-r.height,r.width,r.height),new Vector2(.5f,.5f),100,0,SpriteMeshType.FullRect);
			sprite.name="Saga "+name;
			sprites[name]=sprite;
			return sprite;
		}
		/// <summary>
		/// Converts top-left artwork coordinates into offsets from the centre of the 1672x941
		/// space, with y pointing up. For example, Point(836,750) gives (0,-279.5).
		/// </summary>
		internal static Vector2 Point(float x,float y){return new Vector2(x-836,470.5f-y);}
		internal static RectTransform Shell(string name,Transform parent,string heading=null)
		{
			// Keep child coordinates in Saga's native 1672x941 artwork space.
			// SagaFit applies a single adaptive scale after the final host size is known.
			RectTransform root=RewardPicker.Rect(name,parent,new Vector2(1672,941),Vector2.zero);
			root.gameObject.AddComponent<SagaFit>();
			root.gameObject.AddComponent<SagaHudQuiet>();
			// Drawn after its siblings, so the shell appears on top of them.
			root.SetAsLastSibling();
			// With no heading the large header is used; otherwise a smaller crest with a gold
			// heading plate, and the banners move closer in.
			Picture(root,"Carved Odin canopy",heading==null?"header":"crest",heading==null?new Vector2(1210,326):new Vector2(864,177),heading==null?Point(835,163):Point(835,110));
			if(heading!=null)
			{
				Picture(root,"Carved heading","gold-button",new Vector2(760,92),Point(836,230));
				// The font may be null when no menu exists, in which case the label's font comes
				// from the serif lookup in Font.
				TMP_Text fonts=Menu.instance?Menu.instance.m_continueButton.GetComponentInChildren<TMP_Text>(true):null;
				Label(root,fonts,"Screen heading",heading,43,new Vector2(700,70),Point(836,230),Cream,true);
			}
			Picture(root,"Left banner","left-banner",new Vector2(139,130),heading==null?Point(299.5f,391):Point(422,258));
			Picture(root,"Right banner","right-banner",new Vector2(129,130),heading==null?Point(1375.5f,391):Point(1249,258));
			RectTransform plaques=RewardPicker.Rect("Leather action bar",root,new Vector2(877,123),Point(840.5f,752.5f));
			// The wood strip is tiled to fill the middle of the footer, and the separate top,
			// bottom and end pieces are laid over its edges.
			Image wood=Picture(plaques,"Plain footer wood","footer-wood",new Vector2(669,100),new Vector2(4,0));
			wood.type=Image.Type.Tiled;
			Picture(plaques,"Footer top","footer-top",new Vector2(667,20),new Vector2(4,51.5f));
			Picture(plaques,"Footer bottom","footer-bottom",new Vector2(667,24),new Vector2(4,-49.5f));
			Picture(plaques,"Footer left","footer-left",new Vector2(109,123),new Vector2(-384,0));
			Picture(plaques,"Footer right","footer-right",new Vector2(101,123),new Vector2(388,0));
			return root;
		}
		internal static Image Picture(Transform parent,string name,string asset,Vector2 size,Vector2 pos)
		{
			// Decorative images do not take raycasts, so they never block clicks meant for
			// buttons.
			Image image=RewardPicker.ImageOn(RewardPicker.Rect(name,parent,size,pos),Sprite(asset),Color.white);image.raycastTarget=false;return image;
		}
		internal static TMP_Text Label(Transform parent,TMP_Text font,string name,string text,int size,Vector2 bounds,Vector2 pos,Color color,bool bold=false)
		{
			TMP_Text label=RewardPicker.TextOn(parent,font,name,text,size,bounds,pos,color);Font(label);
			label.fontStyle=bold?FontStyles.Bold:FontStyles.Normal;label.fontSizeMin=size*.7f;
			return label;
		}
		static void Font(TMP_Text label)
		{
			// The search stops once a font is found, but repeats on every call while none matches.
			// It takes the first AveriaSerif asset whose name does not contain "Bold".
			if(!serif)serif=Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault(f=>f.name.IndexOf("AveriaSerif",StringComparison.OrdinalIgnoreCase)>=0&&f.name.IndexOf("Bold",StringComparison.OrdinalIgnoreCase)<0);
			if(serif){label.font=serif;label.fontSharedMaterial=serif.material;}
		}
		internal static void Style(Button button,bool gold)
		{
			Image face=button.targetGraphic as Image;
			// An existing Image target is reused as the face. Otherwise a stretched face is
			// created so every button gets the same sprite.
			if(!face)
			{
				// Without an Image target, hide the existing Images and add a
				// Saga face beneath the button's other children.
				foreach(Image image in button.GetComponentsInChildren<Image>(true))image.enabled=false;
				RectTransform surface=RewardPicker.Rect("Saga button face",button.transform,Vector2.zero,Vector2.zero);
				surface.anchorMin=Vector2.zero;surface.anchorMax=Vector2.one;surface.offsetMin=surface.offsetMax=Vector2.zero;
				surface.SetAsFirstSibling();
				face=RewardPicker.ImageOn(surface,null,Color.white);
				button.targetGraphic=face;
			}
			if(face)
			{
				face.overrideSprite=null;
				face.sprite=Sprite(gold?"gold-button":"button");face.type=Image.Type.Simple;face.color=Color.white;
			}
			button.transition=Selectable.Transition.ColorTint;
			ColorBlock colors=button.colors;colors.normalColor=Color.white;
			// Tints above 1 brighten the white face when it is highlighted or selected, and the
			// pressed tint darkens it.
			colors.highlightedColor=new Color(1.13f,1.08f,.96f);colors.selectedColor=colors.highlightedColor;
			colors.pressedColor=new Color(.72f,.6f,.43f);colors.disabledColor=new Color(.55f,.5f,.43f,.7f);
			colors.fadeDuration=.1f;button.colors=colors;
			TMP_Text text=button.GetComponentInChildren<TMP_Text>(true);
			if(text){Font(text);text.color=Cream;text.fontStyle=FontStyles.Bold;}
		}
		internal static Button Button(Transform parent,TMP_Text font,string name,string text,Vector2 size,Vector2 pos,bool gold,System.Action action)
		{
			RectTransform rect=RewardPicker.Rect(name,parent,size,pos);Image image=RewardPicker.ImageOn(rect,Sprite(gold?"gold-button":"button"),Color.white);
			Button button=rect.gameObject.AddComponent<Button>();button.targetGraphic=image;
			Label(rect,font,"Label",text,28,size-new Vector2(30,8),Vector2.zero,Cream,true);Style(button,gold);
			// The action is called through a wrapper, so a null action only fails when the button
			// is clicked.
			button.onClick.AddListener(delegate{action();});return button;
		}
		internal static Button Card(Transform parent,TMP_Text font,int index,int count,string name,string detail,Sprite icon,System.Action select,out Image glow)
		{
			// Cards are spaced 280 units apart around the centre at 836. For three cards, indexes
			// 0, 1 and 2 sit at x = 556, 836 and 1116.
			float x=836+(index-(count-1)*.5f)*280;RectTransform rect=RewardPicker.Rect("Saga card "+index,parent,new Vector2(260,330),Point(x,510));
			Image image=RewardPicker.ImageOn(rect,Sprite("card"),Color.white);Button button=rect.gameObject.AddComponent<Button>();
			button.targetGraphic=image;button.transition=Selectable.Transition.None;
			button.onClick.AddListener(delegate{select();});rect.gameObject.AddComponent<RewardFocus>().Selected=select;
			glow=RewardPicker.Rect("Selected rune glow",rect,new Vector2(321,408),Vector2.zero).gameObject.AddComponent<SagaSelectionGlow>();
			// The glow starts disabled and is handed back through out, so the caller decides which
			// card shows it.
			glow.sprite=Sprite("saga-glow");glow.raycastTarget=false;glow.color=new Color(1,.83f,.45f,.48f);glow.enabled=false;
			Vector2 itemSize=new Vector2(96,96);
			Image item=RewardPicker.ImageOn(RewardPicker.Rect("Native item icon",rect,itemSize,new Vector2(0,50)+NativeIconLayout.Offset(icon,itemSize)),icon,Color.white);
			// The icon image is hidden when no icon sprite is given.
			item.preserveAspect=true;item.raycastTarget=false;item.enabled=icon;
			TMP_Text name_text=Label(rect,font,"Item",name,24,new Vector2(204,58),new Vector2(0,-45),Cream,true);
			name_text.fontSizeMin=18;name_text.maxVisibleLines=2;name_text.overflowMode=TextOverflowModes.Truncate;
			// The divider and the effect text are shown only when detail is non-empty.
			Image divider=Picture(rect,"Engraved divider","flourish",new Vector2(44,14),new Vector2(0,-83));divider.color=Gold;divider.enabled=!string.IsNullOrEmpty(detail);
			TMP_Text effect=Label(rect,font,"Effect",detail??"",20,new Vector2(204,44),new Vector2(0,-116),Cream);
			effect.fontSizeMin=17;effect.maxVisibleLines=2;effect.overflowMode=TextOverflowModes.Truncate;effect.gameObject.SetActive(!string.IsNullOrEmpty(detail));
			return button;
		}
		internal static void Dispose()
		{
			// Every cached sprite and texture is destroyed and both caches emptied, so later
			// Sprite or Texture calls load the artwork again.
			foreach(Sprite sprite in sprites.Values)if(sprite)UnityEngine.Object.Destroy(sprite);sprites.Clear();
			foreach(Texture2D texture in textures.Values)if(texture)UnityEngine.Object.Destroy(texture);textures.Clear();
			NativeIconLayout.Clear();
		}
	}
	/// <summary>
	/// Scales its object to fit the parent rect, recomputing only when the parent's size changes.
	/// </summary>
	internal sealed class SagaFit : MonoBehaviour
	{
		RectTransform rect;
		Vector2 last;
		void OnEnable(){rect=(RectTransform)transform;Fit();}
		void LateUpdate(){Fit();}
		void Fit()
		{
			RectTransform host=transform.parent as RectTransform;
			if(!host)return;
			Vector2 size=host.rect.size;
			// last starts at zero, so a parent with zero size is skipped until it has a real size.
			if(size==last)return;last=size;
			// On a 1920x1080 parent, the scale is min(1.148, 1.148) x 0.82, about 0.94. The result
			// never falls below 0.1.
			float scale=Mathf.Min(size.x/1672,size.y/941);
			// One adaptive scale only, with native-style breathing room.
			rect.localScale=Vector3.one*Mathf.Max(.1f,scale*.82f);
		}
	}
}
