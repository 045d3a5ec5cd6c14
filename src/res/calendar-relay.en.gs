/**
 * Lamian: Google Calendar relay
 *
 * A small web app under your own Google account that lets the pet read your calendar
 * (read-only). Steps:
 *   1. With the Google account whose calendar you want, create a new project at
 *      https://script.new
 *   2. Replace everything in the editor with this whole code and save.
 *   3. Deploy → New deployment → type: Web app.
 *      Execute as: Me. Who has access: Anyone.
 *   4. Authorize when Google asks.
 *   5. Copy the web app URL (it ends in /exec) and paste it in step 3 of the pet's settings.
 *
 * The key below belongs to this link only: the script answers no one without it. Don't share
 * this code.
 */
var TOKEN = '{{TOKEN}}';

// How far ahead events are read.
var HOURS_AHEAD = 36;

// The pet posts {token, calendars, v}; an empty calendar list means the primary calendar.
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
        // Declined means my answer to the invitation is No.
        declined: event.getMyStatus() === CalendarApp.GuestStatus.NO,
        // An event shown as Free doesn't hold the pet back.
        busy: event.getTransparency() !== CalendarApp.EventTransparency.TRANSPARENT
      });
    });
  });
  return reply({ ok: true, calendars: calendars, events: events });
}

function reply(result) {
  return ContentService.createTextOutput(JSON.stringify(result)).setMimeType(ContentService.MimeType.JSON);
}
