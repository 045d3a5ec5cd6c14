/**
 * 拉麵：Google 月曆中繼程式
 *
 * 放在你自己 Google 帳號底下的小型網頁應用程式，讓桌寵讀取你的行事曆（只讀不寫）。步驟：
 *   1. 用要讀行事曆的 Google 帳號，到 https://script.new 開一個新專案。
 *   2. 把編輯器裡的內容全部換成這整段程式碼，儲存。
 *   3. 部署 → 新增部署作業 → 類型：網頁應用程式。
 *      執行身分：我；誰可以存取：所有人。
 *   4. Google 要求授權時按允許。
 *   5. 複製網頁應用程式網址（結尾是 /exec），貼到桌寵設定的第 3 步。
 *
 * 下面的金鑰只屬於這個連結：沒有它，這個程式不回答任何人。請不要把這段程式碼分享出去。
 */
var TOKEN = '{{TOKEN}}';

// 往後讀多久的活動。
var HOURS_AHEAD = 36;

// 桌寵送來 {token, calendars, v}；行事曆清單是空的就讀主要行事曆。
function doPost(e) {
  var request;
  try {
    request = JSON.parse(e.postData.contents);
  } catch (err) {
    return reply({ ok: false, error: 'bad request' });
  }
  if (!request || request.token !== TOKEN) return reply({ ok: false, error: 'unauthorized' });

  var now = new Date();
  var until = new Date(now.getTime() + HOURS_AHEAD * 60 * 60 * 1000);
  var primaryId = CalendarApp.getDefaultCalendar().getId();
  var wanted = request.calendars && request.calendars.length ? request.calendars : [primaryId];

  var calendars = [];
  var events = [];
  CalendarApp.getAllCalendars().forEach(function (calendar) {
    var id = calendar.getId();
    calendars.push({ id: id, name: calendar.getName(), primary: id === primaryId });
    if (wanted.indexOf(id) < 0) return;
    calendar.getEvents(now, until).forEach(function (event) {
      events.push({
        cal: id,
        id: event.getId(),
        title: event.getTitle(),
        location: event.getLocation(),
        start: event.getStartTime().getTime(),
        end: event.getEndTime().getTime(),
        allDay: event.isAllDayEvent(),
        // 我回覆「不參加」的邀請算是拒絕。
        declined: event.getMyStatus() === CalendarApp.GuestStatus.NO,
        // 標成「有空」的活動不擋提醒。
        busy: event.getTransparency() !== CalendarApp.EventTransparency.TRANSPARENT
      });
    });
  });
  return reply({ ok: true, calendars: calendars, events: events });
}

function reply(result) {
  return ContentService.createTextOutput(JSON.stringify(result)).setMimeType(ContentService.MimeType.JSON);
}
