/*
 * Offers the user a recurring calendar appointment built from the campaign's follow-up JSON,
 * sometimes after a banner. Execute first shows a banner when the campaign has a banner source. If
 * a banner action is created, the appointment waits until the banner's click callback clears that
 * action and retries. Otherwise the appointment is offered at once. Both callbacks clear the
 * manager's ad-displayed flag.
 */
using System;
using System.Collections.Generic;
using Windows.ApplicationModel.Appointments;
using Windows.Data.Json;
using Windows.Foundation;
using GalriLix.Utils;
using GalriLix.Video;
using GalriLix.Storage.Model;

namespace GalriLix.Video.FollowUpActions
{
    internal class AddCalendarEventAction : IFollowUpAction
    {
        private readonly DorvilioConfig _config;
        private readonly VideoCampaign _campaign;
        /// <summary>
        /// Non-null while a banner is pending. Its presence makes Execute defer the appointment and
        /// lets OnClickCallback offer it once.
        /// </summary>
        private IFollowUpAction _followUpAction;

        /// <summary>
        /// The dictionary must hold "config" and "campaign" entries of these types. A missing key
        /// throws, and a wrong type fails the cast.
        /// </summary>
        public AddCalendarEventAction(Dictionary<string, object> param)
        {
            _config = (DorvilioConfig)param["config"];
            _campaign = (VideoCampaign)param["campaign"];
        }

        public void Execute()
        {
            CheckAndShowBanner();

            if (_followUpAction == null)
            {
                TryAddCalendarEvent();
            }
        }

        private void CheckAndShowBanner()
        {
            if (_campaign.BannerSource.HasAnyValue())
            {
                var eventParams = new Dictionary<string, object>();
                eventParams["campaign"] = _campaign;
                eventParams["parentAction"] = this;
                _followUpAction = DorvilioActionFactory.CreateShowBannerAction(eventParams);
                // If the factory returns null, Execute goes straight on to offer the appointment.
                if (_followUpAction != null) _followUpAction.Execute();
                VideoCampaignManager.I.IsAdBeingDisplayed = true;
            }
        }

        /// <summary>
        /// Because the method is async void, the caller regains control at the first await and
        /// cannot observe exceptions from the dialog.
        /// </summary>
        private async void TryAddCalendarEvent()
        {
            Logger.Log("attempting to add a calendar appointment...");
            
            JsonObject json;
            if (JsonObject.TryParse(_campaign.FollowUpJson, out json))
            {
                var title = json.GetStringValueOrEmpty("title");
                var description = json.GetStringValueOrEmpty("description");
                var frequency = json.GetStringValueOrEmpty("frequency");
                var frequencyCount = json.GetStringValueOrEmpty("frequency_count");
                var startTime = json.GetStringValueOrEmpty("start_time");
                var endTime = json.GetStringValueOrEmpty("end_time");

                var recurrence = new AppointmentRecurrence();
                // An unknown or missing frequency only logs and leaves Unit at its default, so the
                // appointment is still offered.
                switch (frequency)
                {
                    case "DAILY":
                        recurrence.Unit = AppointmentRecurrenceUnit.Daily;
                        break;
                    case "WEEKLY":
                        recurrence.Unit = AppointmentRecurrenceUnit.Weekly;
                        break;
                    case "MONTHLY":
                        recurrence.Unit = AppointmentRecurrenceUnit.Monthly;
                        break;
                    case "YEARLY":
                        recurrence.Unit = AppointmentRecurrenceUnit.Yearly;
                        break;
                    default:
                        Logger.Log("unknown frequency received for add-calendar-event: " + frequency);
                        break;
                }
                // A missing field comes back as an empty string, which does not parse, so no
                // appointment is offered.
                uint interval;
                DateTimeOffset until, start;
                if (!uint.TryParse(frequencyCount, out interval) || !DateTimeOffset.TryParse(endTime, out until)
                    || !DateTimeOffset.TryParse(startTime, out start))
                {
                    Logger.Log("invalid frequency_count, start_time or end_time for add-calendar-event");
                    return;
                }
                // For example, frequency_count "2" with WEEKLY repeats every two weeks until
                // end_time. end_time bounds the recurrence, not the appointment itself.
                recurrence.Interval = interval;
                recurrence.Until = until;
                
                var appointment = new Appointment();
                appointment.Recurrence = recurrence;
                appointment.Subject = title;
                appointment.Details = description;
                appointment.StartTime = start;
                
                // This is the selection area that the system dialog is placed beside.
                var rect = new Rect(0, 0, 200, 200);
                // Gives the id of the added appointment, or an empty string if the user cancels.
                // Either result is only logged.
                var appId = await AppointmentManager.ShowAddAppointmentAsync(appointment, rect);
                Logger.Log(appId);
            }
        }

        public void OnClickCallback(object optionParams)
        {
            VideoCampaignManager.I.IsAdBeingDisplayed = false;
            if (_followUpAction != null)
            {
                // Clearing the action first means a second click does not offer the appointment
                // again.
                _followUpAction = null;
                TryAddCalendarEvent();
            }
        }

        public void OnCloseCallback(object optionParams)
        {
            // Closing the banner leaves _followUpAction set, so no appointment is offered
            // afterwards.
            VideoCampaignManager.I.IsAdBeingDisplayed = false;
        }
    }
}
