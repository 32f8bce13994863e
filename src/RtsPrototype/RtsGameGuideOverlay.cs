/*
 * A Unity help overlay. F1 toggles it, Escape or its close button shuts it, and it is forced
 * closed whenever RtsGameplayUiGate.Visible is false. OnGUI dims the screen and draws a centred
 * panel with a column of tab buttons on the left and a scrollable content area on the right. The
 * selected tab index picks a heading and a rich-text body from a static switch. Styles and
 * textures are built lazily from inside OnGUI, where GUI.skin is readable, and switching tabs
 * resets the scroll position.
 */
using UnityEngine;
namespace RtsPrototype {
public sealed class RtsGameGuideOverlay : MonoBehaviour {
 /// <summary>
 /// Instance is whatever Awake ran last. tab indexes both the tabs array and GetTabContent, and
 /// scroll carries the scroll view position between frames.
 /// </summary>
 public static RtsGameGuideOverlay Instance {get;private set;} public bool IsOpen {get;private set;} int tab; Vector2 scroll;
 /// <summary>
 /// The order here must match the cases in GetTabContent, and index 7 is also special-cased for
 /// content height in OnGUI.
 /// </summary>
 readonly string[] tabs={"BẮT ĐẦU","ĐIỀU KHIỂN","QUÂN ĐỘI","CÔNG TRÌNH","KINH TẾ","MULTIMAP","CHIẾN THẮNG","PHÍM TẮT"};
 GUIStyle title,tabStyle,activeTabStyle,body,section; Texture2D panelTex,contentTex;
 /// <summary>
 /// OnDestroy clears Instance only if it still points here, so destroying an older duplicate leaves
 /// the newer instance registered.
 /// </summary>
 void Awake(){Instance=this;} void OnDestroy(){if(Instance==this)Instance=null;} public void Toggle(){IsOpen=!IsOpen;} public void Open(){IsOpen=true;} public void Close(){IsOpen=false;}
 /// <summary>
 /// The gate check runs first, so while gameplay UI is hidden F1 is ignored and the overlay shuts.
 /// It stays shut when the gate reopens until toggled again. Escape is read, not consumed, so other
 /// scripts may see the same press.
 /// </summary>
 void Update(){ if(!RtsGameplayUiGate.Visible){IsOpen=false;return;} if(Input.GetKeyDown(KeyCode.F1))Toggle(); if(IsOpen&&Input.GetKeyDown(KeyCode.Escape))Close();}
 /// <summary>
 /// This builds a one-pixel texture of a solid colour. Apply uploads the pixel, and GUI.DrawTexture
 /// stretches it over any rect.
 /// </summary>
 static Texture2D Make(Color c){Texture2D t=new Texture2D(1,1);t.SetPixel(0,0,c);t.Apply();return t;}
 /// <summary>
 /// Each texture and style is created once, but the text colours below are reassigned on every
 /// call.
 /// </summary>
 void EnsureStyles(){ if(panelTex is null)panelTex=Make(new Color(.055f,.042f,.025f,.985f)); if(contentTex is null)contentTex=Make(new Color(.085f,.066f,.040f,.98f));
  if(title==null)title=new GUIStyle(GUI.skin.label){fontSize=24,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleLeft}; title.normal.textColor=new Color(1,.80f,.30f);
  if(tabStyle==null)tabStyle=new GUIStyle(GUI.skin.button){fontSize=13,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleLeft,padding=new RectOffset(14,8,4,4)};
  // This is a copy of tabStyle, so the active tab keeps its font, alignment and padding and
  // differs only in text colours.
  if(activeTabStyle==null)activeTabStyle=new GUIStyle(tabStyle); activeTabStyle.normal.textColor=new Color(1,.84f,.30f); activeTabStyle.hover.textColor=Color.white;
  if(body==null)body=new GUIStyle(GUI.skin.label){fontSize=15,wordWrap=true,richText=true,alignment=TextAnchor.UpperLeft}; body.normal.textColor=new Color(.92f,.91f,.86f);
  // This derives from body, so section headings inherit word wrap and rich text.
  if(section==null)section=new GUIStyle(body){fontSize=20,fontStyle=FontStyle.Bold}; section.normal.textColor=new Color(1,.78f,.28f);
 }
 /// <summary>
 /// A very low GUI.depth draws this above OnGUI scripts with a higher depth.
 /// </summary>
 void OnGUI(){ if(!IsOpen||!RtsGameplayUiGate.Visible)return; EnsureStyles(); GUI.depth=-900000;
  // GUI.color tints the white texture to 52% black for the backdrop. It is reset to white so the
  // panel and text after it are not tinted.
  GUI.color=new Color(0,0,0,.52f); GUI.DrawTexture(new Rect(0,0,Screen.width,Screen.height),Texture2D.whiteTexture); GUI.color=Color.white;
  // On 1920x1080, w is 1382.4 clamped to 1220 and h is 777.6, which is within range, giving a
  // panel origin of (350, 151.2). On 1280x720, h is 518.4 raised to 600. The minimums can exceed
  // small screens, and then the origin goes negative.
  float w=Mathf.Clamp(Screen.width*.72f,880,1220), h=Mathf.Clamp(Screen.height*.72f,600,820); Rect panel=new Rect((Screen.width-w)*.5f,(Screen.height-h)*.5f,w,h);
  GUI.DrawTexture(panel,panelTex); GUI.Label(new Rect(panel.x+20,panel.y+12,panel.width-80,40),"HƯỚNG DẪN TRÒ CHƠI • THREE KINGDOMS",title);
  // Returning right after Close skips drawing the rest of the panel on the frame it was dismissed.
  if(GUI.Button(new Rect(panel.xMax-48,panel.y+12,32,30),RtsUiIconRegistry.Content(UiIconId.Close,"Đóng hướng dẫn","X"))){Close(); return;}
  // The tab column takes 22% of the panel width, clamped to 190–250. With a 1220-wide panel it is
  // 250, and content fills the rest after a 12 px gap and a 30 px margin: 1220−268−30 = 922.
  float tabW=Mathf.Clamp(panel.width*.22f,190,250); Rect tabsRect=new Rect(panel.x+18,panel.y+62,tabW,panel.height-80); Rect content=new Rect(tabsRect.xMax+12,tabsRect.y,panel.xMax-tabsRect.xMax-30,tabsRect.height); GUI.DrawTexture(content,contentTex);
  // Tabs stack 55 px apart, so all eight need 433 px, which fits the smallest column height of
  // 520. Clicking a tab selects it and scrolls back to the top. The active tab gets an arrow
  // prefix.
  float th=48,ty=7; for(int i=0;i<tabs.Length;i++){Rect r=new Rect(tabsRect.x,tabsRect.y+i*(th+ty),tabsRect.width,th); GUIStyle s=i==tab?activeTabStyle:tabStyle; if(GUI.Button(r,(i==tab?"▶ ":"")+tabs[i],s)){tab=i;scroll=Vector2.zero;}}
  // Content height is not measured. The shortcut tab (7) assumes 2360 px and the others 780, and
  // text beyond that is clipped. Subtracting 20 from the width leaves room for the vertical
  // scrollbar. Max keeps the view at least as tall as the viewport, so short pages do not scroll.
  Rect viewport=new Rect(content.x+18,content.y+18,content.width-36,content.height-36); float contentH=tab==7?2360:780; Rect view=new Rect(0,0,viewport.width-20,Mathf.Max(viewport.height,contentH));
  // BeginScrollView returns the updated scroll position. Rects inside DrawTab are local to the
  // view, which is why it starts at (0,0).
  scroll=GUI.BeginScrollView(viewport,scroll,view); DrawTab(new Rect(0,0,view.width,view.height)); GUI.EndScrollView();
 }
 /// <summary>
 /// The heading takes a 34 px strip at the top, and the body starts 48 px down with 56 px taken off
 /// its height.
 /// </summary>
 void DrawTab(Rect r){ GetTabContent(tab,out string heading,out string text); GUI.Label(new Rect(r.x,r.y,r.width,34),heading,section); GUI.Label(new Rect(r.x,r.y+48,r.width,r.height-56),text,body); }
 /// <summary>
 /// Index 0 to 6 picks a specific page, and any other value, including 7, falls through to the
 /// shortcut list in the default case.
 /// </summary>
 static void GetTabContent(int index,out string heading,out string text){
  switch(index){
  case 0: heading="BẮT ĐẦU TRẬN"; text="<b>1.</b> Chọn phe, map, tài nguyên và điều kiện chiến thắng trong Match Setup.\n\n<b>2.</b> Nếu muốn chỉ ban ngày, bỏ chọn chuyển đổi Ngày/Đêm trước trận.\n\n<b>3.</b> Sau khi vào trận, chọn quân hoặc công trình để mở card điều khiển A/B/C.\n\n<b>4.</b> Card được kéo thả. Phần C có thể ẩn/hiện và game nhớ trạng thái C."; break;
  case 1: heading="ĐIỀU KHIỂN CƠ BẢN"; text="<b>Chuột trái</b>: chọn đơn vị/công trình.\n<b>Kéo chuột trái</b>: chọn nhiều quân.\n<b>Chuột phải</b>: di chuyển hoặc thực hiện hành động ngữ cảnh.\n\nTrong roster quân: ô đầu tiên là <b>NHÓM</b>. Click một ô lính để xem riêng lính đó và camera tới vị trí. Double-click chọn riêng đơn vị."; break;
  case 2: heading="QUÂN ĐỘI & ĐỘI HÌNH"; text="Panel quân có ba phần:\n<b>A</b> – hình ảnh + roster.\n<b>B</b> – thông tin nhóm hoặc từng lính.\n<b>C</b> – hành động.\n\nCác lệnh gồm Tấn công, Phòng thủ, Giữ vị trí, Không đánh, Dừng, đội hình và camera. Nhóm có nông dân sẽ có thêm Xây dựng.\n\nMorale, HP, ATK, DEF, Range, Speed và trạng thái hiện trong phần B."; break;
  case 3: heading="CÔNG TRÌNH & ĐIỂM TẬP KẾT"; text="Chọn công trình để xem hình ảnh, HP, cấp, hàng đợi và chức năng riêng.\n\nNhà sản xuất quân hỗ trợ cờ tập kết. <b>Hợp Tác Xã</b> và <b>Chiêu Hiền Quán</b> cũng có thể đặt điểm tập kết.\n\nMột số công trình có chức năng đặc biệt như Bến Cảng, Khuyến Nông Trang, Công Thành Xưởng..."; break;
  case 4: heading="KINH TẾ & TÀI NGUYÊN"; text="<b>Food</b>: dân và quân.\n<b>Wood</b>: xây dựng/hạ tầng.\n<b>Gold</b>: quân và công nghệ.\n<b>Stone</b>: thành lũy.\n<b>Iron</b>: quân khí.\n<b>Herbs</b>: y tế/hỗ trợ.\n\nNông dân có thể khai thác, xây, sửa và tự tiếp tục tài nguyên theo cài đặt trận."; break;
  // The verbatim string keeps its line breaks as written, and the <b> tags render because body has
  // richText enabled.
  case 5: heading="REAL MULTIMAP & LỐI THÔNG"; text=
@"Nhấn <b>M</b> để xem bản đồ chiến lược.

<b>Lối thông trực tiếp:</b> chỉ kích hoạt khi quân/nhóm quân đang được chọn ở CÙNG MAP và bạn chỉ/click trực tiếp vào chính lối thông đó. Đi ngang qua lối thông không tự chuyển map.

<b>Di chuyển thông minh xuyên map:</b> chỉ cần chọn quân rồi ra lệnh tới vị trí ở map khác; không cần click lối thông. SmartRoute tự chọn các chặng phù hợp.

Khi quân bắt đầu đi từ map A sang map B, minimap của B hiển thị ngay dấu lối thông tương ứng để biết quân sẽ tới từ đâu."; break;
  case 6: heading="ĐIỀU KIỆN CHIẾN THẮNG"; text="Điều kiện tùy Match Setup.\n\nỞ chế độ <b>Đánh Kinh Châu</b>: phải làm cho đủ <b>8/8 doanh trại CENTRAL có chủ</b> để mở Victory Gate. Sau đó Kinh Châu mới có thể bị kết liễu; đòn cuối quyết định người chiến thắng.\n\nNút trợ giúp chiến thắng trong HUD cho biết điều kiện của trận hiện tại."; break;
  // The default case serves the shortcut tab, whose long list is why OnGUI reserves 2360 px of
  // scroll height for tab 7.
  default: heading="PHÍM TẮT • DANH SÁCH ĐẦY ĐỦ"; text=
@"<b>GIAO DIỆN / CAMERA</b>
<b>Z</b> — Z Đóng nhanh panel: mỗi lần nhấn chỉ đóng/ẩn đúng 1 panel được phép. Z không gọi lại panel và không lưu trạng thái đóng/mở do Z tạo ra. Nếu có nhiều panel hợp lệ, nhấn Z nhiều lần tương ứng.
<b>F10</b> — Không còn là hotkey gameplay. Toàn bộ chức năng F10 cũ đã chuyển vào ESC → NÂNG CAO; cấu hình Z nằm tại ESC → NÂNG CAO → Z ĐÓNG NHANH PANEL.
<b>Q / E</b> — Xoay camera trái / phải.
<b>Home</b> — Camera về thủ phủ / home.
<b>Tab</b> — Chọn nông dân đang rảnh tiếp theo.
<b>Space</b> — Camera / strategic focus theo ngữ cảnh.

<b>ĐIỀU KHIỂN QUÂN</b>
<b>A</b> — Attack Move.
<b>C</b> — Repair khi đang chọn Worker.
<b>D</b> — Patrol.
<b>F3</b> — Guard.
<b>S</b> — Stop.
<b>G</b> — Aggressive stance.
<b>X</b> — Defensive stance.
<b>V</b> — Hold Ground.
<b>Shift+Z</b> — No Attack stance.
<b>6 / 7 / 8</b> — Formation Grid / Line / Wedge.
<b>Alt/Ctrl + 1…</b> — Control Groups.

<b>XÂY DỰNG</b>
<b>B</b> — Mở Build Menu của Worker.
<b>H</b> — Xây House.
<b>F</b> — Farm.
<b>B</b> — Barracks khi Build Menu đang mở.
<b>K</b> — Watch Tower.
<b>O</b> — Stable.
<b>M</b> — Market.
<b>;</b> — Wall.
<b>`</b> — Blacksmith.
<b>Shift+F</b> — Granary.
<b>Shift+K</b> — Lumber Camp.
<b>Shift+M</b> — Mining Camp.
<b>Shift+H</b> — Temple.
<b>Shift+O</b> — Siege Workshop.
<b>Shift+J</b> — Recruitment Hall.
<b>Shift+;</b> — Gate.
<b>Shift+W</b> — Wonder.
<b>Shift+P</b> — Harbor.

<b>HUẤN LUYỆN / SẢN XUẤT QUÂN</b>
<b>T</b> — Train Infantry.
<b>Shift+T</b> — Train Pikeman.
<b>Ctrl+T</b> — Train Siege.
<b>Y</b> — Train Archer.
<b>Shift+Y</b> — Train Healer.
<b>Ctrl+Y</b> — Train Crossbow.
<b>N</b> — Train Worker.
<b>F2</b> — Train Cavalry.
<b>Shift+F2</b> — Train Scout.

<b>KINH TẾ / CÔNG TRÌNH</b>
<b>Ctrl+Z</b> — Trade Food → Gold.
<b>,</b> — Trade Wood → Gold.
<b>R</b> — Đặt Rally Point.
<b>L</b> — Upgrade building.
<b>X</b> — Sell building theo context.
<b>F8</b> — Cancel training theo context.
<b>F11</b> — Building Special.
<b>[ / ]</b> — Xoay công trình khi đang đặt.

<b>CÔNG NGHỆ / THỜI ĐẠI</b>
<b>U / I / J</b> — Research Attack / Health / Armor.
<b>Shift+U/I/J/K/L</b> — Các doctrine / mastery research.
<b>PageUp</b> — Advance Age.

<b>KỸ NĂNG / NHỊP TRẬN</b>
<b>F6</b> — Volley / một số panel theo context.
<b>F7</b> — Battle Cry / một số panel MultiMap.
<b>Shift+B</b> — Town Bell.
<b>P</b> — Pause.
<b>- / =</b> — Giảm / tăng tốc game.

<b>HỆ THỐNG / BẢN ĐỒ</b>
<b>F1</b> — Help / mở hướng dẫn trò chơi.
<b>F5</b> — Save; một số overlay khác cũng dùng F5 theo context.
<b>F9</b> — Load; đồng thời một số audit/panel dùng F9 theo context.
<b>F12</b> — Summary / visual quality theo context.
<b>Insert</b> — World-region overlay.
<b>M</b> — Strategic / Map Move theo context.
<b>\</b> — Strategic-map function.
<b>'</b> — Cycle faction.
<b>/</b> — Send Tribute.
<b>.</b> — Neutral Camp function.
<b>Esc</b> — Hủy command / build / rally hoặc đóng cửa sổ; mở Settings khi phù hợp.

<b>LƯU Ý Z ĐÓNG NHANH PANEL</b>
• Z chỉ đóng/ẩn panel ở thời điểm bấm; trạng thái đóng/mở do Z tạo ra không được ghi vào PlayerPrefs/save.
• MT RTS top và MT RTS bottom là hai mục riêng, mặc định KHÔNG được chọn cho Z.
• Panel thử chế độ hành động Sprite có checkbox riêng cho Z và checkbox riêng 'Hiển thị mặc định khi chọn đúng 1 lính'.
• Nếu tắt hiển thị mặc định của Sprite Action Test, chọn lính sẽ không tự mở panel này.
• Dùng nút KHÔI PHỤC PANEL MẶC ĐỊNH trong ESC → NÂNG CAO để phục hồi trạng thái đóng/mở và vị trí panel khi bố cục bị lỗi.

<b>CLICK CHUỘT TRÁI • CARD THÔNG TIN</b>
Có thể bật/tắt riêng việc hiện Card khi click: lính phe ta, công trình chính/thông thường, công trình nhỏ (Tường/Cổng/Nông trại/Tháp canh), tài nguyên và phe địch. Cài tại ESC → NÂNG CAO.";
      break; }
 }
}}
