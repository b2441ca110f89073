/*
 * Holds a flat set of text values in one mutable object. Each value sits in a private string field
 * and is read or replaced through a public property of matching name. Nothing in the class fills
 * the values: each starts as null and stays so until a caller assigns it, and the class sets no
 * order for those assignments. The properties share no state beyond their own field, so setting
 * one never changes another, and a reader sees whatever was last written.
 */
namespace ValnoTro
{
    /// <summary>
    /// The class has only the implicit parameterless constructor, so a new instance carries null in
    /// every field. Code that builds text from it must first assign each value it uses or cope with
    /// null. String concatenation treats null as empty, but calling a member such as Length on a
    /// null value throws.
    /// </summary>
    public class AppLanguage
    {
        /// <summary>
        /// The fields have no initializers and no readonly modifier, so each is null by default and
        /// can be replaced at any time through its property. Within this class, each field is read
        /// only by its own getter.
        /// </summary>
        string lang;
        string recordCount;
        string scanner;
        string from;
        string eventName;
        string time;
        string lineName;
        string emp;
        string client;
        string impactMsg;
        string impact;
        string upload;
        string lowBatteryMsg;
        string lowBattery;
        string eventTitle;
        string scannerDescript;
        string mandown;
        string panic;
        string callme;
        string alarm;
        string endalarm;
        string eventcount;
        string checkin;
        string checkout;
        string outgoing;
        string incoming;
        string checkpoint;
        string undefined;
        string reset;
        string charging;
        string poweron;
        string poweroff;
        string change;
        string unauthorized;
        string titl;
        string voice;
        string video;
        string photo;
        string sign;
        string gps;
        string qrcode;
        string barcode;
        string text;
        string notStartedPatrol;
        string haveBegunPatrol;
        string haveBeenPatrol;
        string planTime;
        string noMissingCheckpoint;
        string missedCheckpoint;
        string patrolRemind;
        string haveMissedCheckpoint;
        string lastCheckpoint;
        string haveMissedCheckpointCount;
        string mobilePhone;
        string address;
        string name;
        string location;
        string viewLocation;
        string haveEvents;

        /// <summary>
        /// Each property is a plain pass-through to one field, with no validation, trimming or
        /// fallback. An assigned null or empty string is stored as given and returned unchanged.
        /// </summary>
        public string HaveEvents
        {
            get { return haveEvents; }
            set { haveEvents = value; }
        }

        public string Location
        {
            get { return location; }
            set { location = value; }
        }

        public string ViewLocation
        {
            get { return viewLocation; }
            set { viewLocation = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Address
        {
            get { return address; }
            set { address = value; }
        }

        public string MobilePhone
        {
            get { return mobilePhone; }
            set { mobilePhone = value; }
        }

        public string LastCheckpoint
        {
            get { return lastCheckpoint; }
            set { lastCheckpoint = value; }
        }

        /// <summary>
        /// Despite the word Count, this value is a string like every other here. Nothing converts
        /// or checks it, so a caller needing a number must parse it and handle text that is not
        /// numeric.
        /// </summary>
        public string HaveMissedCheckpointCount
        {
            get { return haveMissedCheckpointCount; }
            set { haveMissedCheckpointCount = value; }
        }

        public string HaveMissedCheckpoint
        {
            get { return haveMissedCheckpoint; }
            set { haveMissedCheckpoint = value; }
        }

        public string PatrolRemind
        {
            get { return patrolRemind; }
            set { patrolRemind = value; }
        }

        public string MissedCheckpoint
        {
            get { return missedCheckpoint; }
            set { missedCheckpoint = value; }
        }

        public string NoMissingCheckpoint
        {
            get { return noMissingCheckpoint; }
            set { noMissingCheckpoint = value; }
        }

        public string PlanTime
        {
            get { return planTime; }
            set { planTime = value; }
        }

        public string HaveBeenPatrol
        {
            get { return haveBeenPatrol; }
            set { haveBeenPatrol = value; }
        }

        public string NotStartedPatrol
        {
            get { return notStartedPatrol; }
            set { notStartedPatrol = value; }
        }

        public string HaveBegunPatrol
        {
            get { return haveBegunPatrol; }
            set { haveBegunPatrol = value; }
        }

        /// <summary>
        /// AppLanguage derives from no control, so this Text is only this class's own string and
        /// has no link to any form's Text property.
        /// </summary>
        public string Text
        {
            get { return text; }
            set { text = value; }
        }

        public string Gps
        {
            get { return gps; }
            set { gps = value; }
        }

        public string Qrcode
        {
            get { return qrcode; }
            set { qrcode = value; }
        }

        public string Barcode
        {
            get { return barcode; }
            set { barcode = value; }
        }

        public string Voice
        {
            get { return voice; }
            set { voice = value; }
        }

        public string Video
        {
            get { return video; }
            set { video = value; }
        }

        public string Photo
        {
            get { return photo; }
            set { photo = value; }
        }

        public string Sign
        {
            get { return sign; }
            set { sign = value; }
        }

        /// <summary>
        /// The property name Titl matches its field titl. Renaming the property breaks every caller
        /// that uses it, while renaming only the field breaks the accessor bodies here.
        /// </summary>
        public string Titl
        {
            get { return titl; }
            set { titl = value; }
        }

        public string Unauthorized
        {
            get { return unauthorized; }
            set { unauthorized = value; }
        }

        public string Change
        {
            get { return change; }
            set { change = value; }
        }

        public string Poweron
        {
            get { return poweron; }
            set { poweron = value; }
        }

        public string Poweroff
        {
            get { return poweroff; }
            set { poweroff = value; }
        }

        public string Charging
        {
            get { return charging; }
            set { charging = value; }
        }

        public string Reset
        {
            get { return reset; }
            set { reset = value; }
        }

        public string Undefined
        {
            get { return undefined; }
            set { undefined = value; }
        }

        public string Checkpoint
        {
            get { return checkpoint; }
            set { checkpoint = value; }
        }

        public string Incoming
        {
            get { return incoming; }
            set { incoming = value; }
        }

        public string Outgoing
        {
            get { return outgoing; }
            set { outgoing = value; }
        }

        public string Checkin
        {
            get { return checkin; }
            set { checkin = value; }
        }

        public string Checkout
        {
            get { return checkout; }
            set { checkout = value; }
        }

        /// <summary>
        /// Like HaveMissedCheckpointCount and RecordCount, Eventcount holds a string, not a number,
        /// so arithmetic on it needs parsing first.
        /// </summary>
        public string Eventcount
        {
            get { return eventcount; }
            set { eventcount = value; }
        }

        public string Alarm
        {
            get { return alarm; }
            set { alarm = value; }
        }

        /// <summary>
        /// The property EndAlarm differs in case from its field endalarm. Because C# is
        /// case-sensitive, callers must use EndAlarm exactly, and a member named Endalarm would be
        /// a separate one.
        /// </summary>
        public string EndAlarm
        {
            get { return endalarm; }
            set { endalarm = value; }
        }

        public string Callme
        {
            get { return callme; }
            set { callme = value; }
        }

        public string Panic
        {
            get { return panic; }
            set { panic = value; }
        }

        public string Mandown
        {
            get { return mandown; }
            set { mandown = value; }
        }

        public string ScannerDescript
        {
            get { return scannerDescript; }
            set { scannerDescript = value; }
        }

        /// <summary>
        /// Lang is stored like every other value, as a plain string. Nothing in the class reacts
        /// when it is set, so changing it leaves every other field as it was, and a caller wanting
        /// matching values must reassign each one itself.
        /// </summary>
        public string Lang
        {
            get { return lang; }
            set { lang = value; }
        }

        public string RecordCount
        {
            get { return recordCount; }
            set { recordCount = value; }
        }

        public string Scanner
        {
            get { return scanner; }
            set { scanner = value; }
        }

        public string From
        {
            get { return from; }
            set { from = value; }
        }

        public string EventName
        {
            get { return eventName; }
            set { eventName = value; }
        }

        public string Time
        {
            get { return time; }
            set { time = value; }
        }

        public string LineName
        {
            get { return lineName; }
            set { lineName = value; }
        }

        public string Emp
        {
            get { return emp; }
            set { emp = value; }
        }

        public string Client
        {
            get { return client; }
            set { client = value; }
        }

        /// <summary>
        /// ImpactMsg and Impact are independent fields. Assigning one leaves the other untouched,
        /// so code that reads both must set both.
        /// </summary>
        public string ImpactMsg
        {
            get { return impactMsg; }
            set { impactMsg = value; }
        }

        public string Impact
        {
            get { return impact; }
            set { impact = value; }
        }

        public string Upload
        {
            get { return upload; }
            set { upload = value; }
        }

        /// <summary>
        /// LowBatteryMsg and LowBattery follow the same rule as the Impact pair. Each keeps its own
        /// value, and neither is derived from the other.
        /// </summary>
        public string LowBatteryMsg
        {
            get { return lowBatteryMsg; }
            set { lowBatteryMsg = value; }
        }

        public string LowBattery
        {
            get { return lowBattery; }
            set { lowBattery = value; }
        }
        /// <summary>
        /// EventTitle reads and writes eventTitle, which is declared with the other fields at the
        /// top. Adding a value to this class means adding both a field there and a matching
        /// property like this one.
        /// </summary>
        public string EventTitle
        {
            get { return eventTitle; }
            set { eventTitle = value; }
        }
    }
}
