/*
 * Converts session analytics between in-memory SessionDetails and SessionData objects and
 * Windows.Data.Json objects, both for storage round trips and for the shorter-keyed event payload
 * sent to analytics. Dates in SessionDetails become milliseconds since 1970-01-01 and are read
 * back through the same epoch, while SessionData times are copied as raw numbers. Details
 * serialization nests the session array, which serializes each session in turn, and
 * deserialization mirrors that chain. Every method except the array serializer catches its own
 * exceptions, logs them and returns either the partly filled JSON or null, so callers must check
 * for null rather than catch.
 */
using GalriLix.Analytics;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Data.Json;


namespace GalriLix.Utils
{
    static class SessionDataSerializionUtils
    {
        /// <summary>
        /// Shared epoch for both directions: a date is written as its distance from this value in
        /// milliseconds and read back by adding that distance, so 1970-01-02 goes out as 86400000
        /// and returns as the same date.
        /// </summary>
        private readonly static DateTime UnixEpoch = new DateTime(1970, 1, 1);

        /// <summary>
        /// Serializes session details to a JSON object
        /// </summary>
        public static JsonObject SerializeSessionDetailsJson(this SessionDetails sessionDetails)
        {
            // Created before the try so that the fields set before an exception are still
            // returned, rather than nothing.
            var jo = new JsonObject();

            try
            {
                double milliseconds;

                milliseconds = (sessionDetails.LastReturningUserDate - UnixEpoch).TotalMilliseconds;
                jo.SetNamedValue("LastReturningUserDate", JsonValue.CreateNumberValue(milliseconds));

                milliseconds = (sessionDetails.ReturningUserInitialDate - UnixEpoch).TotalMilliseconds;
                jo["ReturningUserInitialDate"] = JsonValue.CreateNumberValue(milliseconds);

                milliseconds = (sessionDetails.UniqueUserForDayInfoSentOn - UnixEpoch).TotalMilliseconds;
                jo["UniqueUserForDayInfoSentOn"] = JsonValue.CreateNumberValue(milliseconds);

                jo["UniqueUserForWeekInfo"] = JsonValue.CreateNumberValue(sessionDetails.UniqueUserForWeekInfo);
                milliseconds = (sessionDetails.UniqueUserForWeekInfoSentOn - UnixEpoch).TotalMilliseconds;
                jo["UniqueUserForWeekInfoSentOn"] = JsonValue.CreateNumberValue(milliseconds);

                jo["UniqueUserForMonthInfo"] = JsonValue.CreateNumberValue(sessionDetails.UniqueUserForMonthInfo);
                milliseconds = (sessionDetails.UniqueUserForMonthInfoSentOn - UnixEpoch).TotalMilliseconds;
                jo["UniqueUserForMonthInfoSentOn"] = JsonValue.CreateNumberValue(milliseconds);

                // A null Sessions list makes the foreach in SerializeSessionDataJsonArray throw;
                // the catch below then returns the object without a Sessions entry.
                jo["Sessions"] = SerializeSessionDataJsonArray(sessionDetails.Sessions);
            }
            catch (Exception e)
            {
                Logger.Log("Exception: " + e);
            }

            return jo;
        }

        /// <summary>
        /// Deserializes given JSON object to an object of type SessionDetails
        /// </summary>
        public static SessionDetails DeserializeSessionDetailsJson(JsonObject jo)
        {
            try
            {
                // A missing key or a value of the wrong type throws here and makes the whole
                // result null. A failure inside the session array does not, since that method
                // returns null itself, which leaves Sessions null in an otherwise filled object.
                // The (int) casts truncate toward zero, so 3.9 becomes 3.
                var sessions = new SessionDetails
                {
                    LastReturningUserDate = UnixEpoch.AddMilliseconds(jo["LastReturningUserDate"].GetNumber()),
                    ReturningUserInitialDate = UnixEpoch.AddMilliseconds(jo["ReturningUserInitialDate"].GetNumber()),
                    UniqueUserForDayInfoSentOn = UnixEpoch.AddMilliseconds(jo["UniqueUserForDayInfoSentOn"].GetNumber()),

                    UniqueUserForWeekInfo = (int)jo["UniqueUserForWeekInfo"].GetNumber(),
                    UniqueUserForWeekInfoSentOn = UnixEpoch.AddMilliseconds(jo["UniqueUserForWeekInfoSentOn"].GetNumber()),

                    UniqueUserForMonthInfo = (int)jo["UniqueUserForMonthInfo"].GetNumber(),
                    UniqueUserForMonthInfoSentOn = UnixEpoch.AddMilliseconds(jo["UniqueUserForMonthInfoSentOn"].GetNumber()),

                    Sessions = DeserializeSessionDataJsonArray(jo["Sessions"].GetArray())
                };
                return sessions;
            }
            catch (Exception e)
            {
                Logger.Log("Exception: " + e);
            }
            return null;
        }

        /// <summary>
        /// Serializes a list of SessionData to JsonArray
        /// </summary>
        public static JsonArray SerializeSessionDataJsonArray(List<SessionData> sessions)
        {
            var ja = new JsonArray();

            // There is no null check, so a null list throws to the caller. A session that fails
            // inside SerializeSessionDataJson is still added, as whatever partial object that
            // method returns.
            foreach (var session in sessions)
            {
                ja.Add(SerializeSessionDataJson(session));
            }

            return ja;
        }

        /// <summary>
        /// Deserializes a given JSON to a list of type SessionData
        /// </summary>
        public static List<SessionData> DeserializeSessionDataJsonArray(JsonArray ja)
        {
            try
            {
                // Each element must be a JSON object, or GetObject throws and the whole list
                // becomes null. A session that fails in DeserializeSessionData appears as a null
                // entry instead, so the returned list can hold nulls.
                return (from jv in ja
                        select DeserializeSessionData(jv.GetObject())).ToList();
            }
            catch (Exception e)
            {
                Logger.Log("Exception: " + e);
            }
            return null;
        }

        /// <summary>
        /// Converts a given SessionData object to a JSON object
        /// </summary>
        public static JsonObject SerializeSessionDataJson(this SessionData session)
        {
            var jo = new JsonObject();
            try
            {
                // The Guid text is wrapped in quotes and parsed, which yields a JSON string value;
                // DeserializeSessionData reads it back with GetString and Guid.Parse.
                string guidString = "\"" + session.SessionId + "\"";
                jo["SessionId"] = JsonValue.Parse(guidString);
                jo["CreationTime"] = JsonValue.CreateNumberValue(session.CreationTime);
                jo["LastActivityTime"] = JsonValue.CreateNumberValue(session.LastActivityTime);
                jo["EndTime"] = JsonValue.CreateNumberValue(session.EndTime);
                jo["TotalVideoWatchedCount"] = JsonValue.CreateNumberValue(session.TotalVideoWatchedCount);
                jo["TotalPointsEarned"] = JsonValue.CreateNumberValue(session.TotalPointsEarned);
                var eventCounts = new JsonArray();
                // Every entry of AllEventsCount is written in order, so the JSON array has the
                // same length as the in-memory array.
                for (int i = 0; i < session.AllEventsCount.Length; i++)
                {
                    eventCounts.Add(JsonValue.CreateNumberValue(session.AllEventsCount[i]));
                }
                jo["AllEventsCount"] = eventCounts;
            }
            catch (Exception e)
            {
                Logger.Log("Exception: " + e);
            }
            return jo;
        }

        /// <summary>
        /// Deserializes the given JSON object to a SessionData object
        /// </summary>
        public static SessionData DeserializeSessionData(JsonObject jo)
        {
            try
            {
                // The (long), (int) and (float) casts drop any fraction or precision the stored
                // double carries.
                var sessionData = new SessionData
                {
                    SessionId = Guid.Parse(jo["SessionId"].GetString()),
                    CreationTime = (long)jo["CreationTime"].GetNumber(),
                    LastActivityTime = (long)jo["LastActivityTime"].GetNumber(),
                    EndTime = (long)jo["EndTime"].GetNumber(),
                    TotalVideoWatchedCount = (int)jo["TotalVideoWatchedCount"].GetNumber(),
                    TotalPointsEarned = (float)jo["TotalPointsEarned"].GetNumber(),
                };

                // Counts are written into the AllEventsCount array that the new SessionData
                // already holds. A JSON array longer than it throws and the session comes back
                // null, and a shorter one leaves the remaining slots as they were created.
                var eventCounts = jo["AllEventsCount"].GetArray();
                for (int i = 0; i < eventCounts.Count; i++)
                {
                    sessionData.AllEventsCount[i] = (int)eventCounts[i].GetNumber();
                }

                return sessionData;
            }
            catch (Exception e)
            {
                Logger.Log("Exception: " + e);
            }

            return null;
        }

        /// <summary>
        /// Gets the session data JsonObject which will be sent as a event to analytics server
        /// </summary>
        public static JsonObject GetSessionDataJson(this SessionData session)
        {
            var jo = new JsonObject();
            try
            {
                // An EndTime of -1 falls back to the last activity time, so an unfinished session
                // still gets a duration: CreationTime 1000 and LastActivityTime 4000 give s_d
                // 3000, while s_et still goes out as -1.
                var end = (session.EndTime != -1) ? session.EndTime : session.LastActivityTime;
                string guidString = "\"" + session.SessionId + "\"";

                jo["s_id"] = JsonValue.Parse(guidString);
                jo["s_ct"] = JsonValue.CreateNumberValue(session.CreationTime);
                jo["s_lt"] = JsonValue.CreateNumberValue(session.LastActivityTime);
                jo["s_et"] = JsonValue.CreateNumberValue(session.EndTime);
                jo["s_d"] = JsonValue.CreateNumberValue(end - session.CreationTime);

                jo["s_tvc"] = JsonValue.CreateNumberValue(session.TotalVideoWatchedCount);
                jo["s_pe"] = JsonValue.CreateNumberValue(session.TotalPointsEarned);

                // An object keyed "0" to "9", which requires AllEventsCount to hold at least 10
                // entries.
                var eventCounts = new JsonObject();
                // If the array is shorter, the first missing index throws and the object is
                // returned without s_ec, keeping the fields already set above.
                eventCounts["0"] = JsonValue.CreateNumberValue(session.AllEventsCount[0]);
                eventCounts["1"] = JsonValue.CreateNumberValue(session.AllEventsCount[1]);
                eventCounts["2"] = JsonValue.CreateNumberValue(session.AllEventsCount[2]);
                eventCounts["3"] = JsonValue.CreateNumberValue(session.AllEventsCount[3]);
                eventCounts["4"] = JsonValue.CreateNumberValue(session.AllEventsCount[4]);
                eventCounts["5"] = JsonValue.CreateNumberValue(session.AllEventsCount[5]);
                eventCounts["6"] = JsonValue.CreateNumberValue(session.AllEventsCount[6]);
                eventCounts["7"] = JsonValue.CreateNumberValue(session.AllEventsCount[7]);
                eventCounts["8"] = JsonValue.CreateNumberValue(session.AllEventsCount[8]);
                eventCounts["9"] = JsonValue.CreateNumberValue(session.AllEventsCount[9]);
                jo["s_ec"] = eventCounts;
            }
            catch (Exception e)
            {
                Logger.Log("Exception: " + e);
            }
            return jo;
        }

    }
}
