-- The tables and columns of a booking database that the SMS service and its client read and write.
CREATE TABLE SMS (
    SMSID int IDENTITY(1,1) PRIMARY KEY,
    Type int NULL,
    RequiresReply bit NULL,
    Created datetime NULL,
    Scheduled datetime NULL,
    Expire datetime NULL,
    Sent smalldatetime NULL,
    Received smalldatetime NULL,
    Status smallint NULL,
    Receiver nvarchar(50) NULL,
    Sender nvarchar(50) NULL,
    Message nvarchar(1000) NULL,
    ReceivedText nvarchar(200) NULL,
    ExternalID bigint NULL,
    InfoText nvarchar(200) NULL,
    MessageLabel nvarchar(50) NULL,
    MessageText nvarchar(50) NULL,
    RALLAVIKChrypto image NULL,
    Business_ID int NULL,
    SMS_SupplierId smallint NULL,
    DeliveryStatus smallint NULL,
    Customer_ID int NULL,
    Employee_ID int NULL
)
GO
CREATE TABLE SMSSettings (
    SMSSettingsID int IDENTITY(1,1) PRIMARY KEY,
    Business_ID int NULL,
    SMS_SupplierId smallint NULL,
    SenderID image NULL,
    LinkMobilityUserName nvarchar(50) NULL,
    LinkMobilityServiceId int NULL,
    LinkMobilityPassword image NULL,
    Active bit NULL,
    ProcessTime smalldatetime NULL,
    NoOfSentSMS int NULL,
    FromDate smalldatetime NULL,
    ProcessResult nvarchar(50) NULL,
    Blocked bit NULL,
    GWProcessTime datetime NULL,
    GWFailTime datetime NULL,
    NoOfSMSToSend int NULL
)
GO
CREATE TABLE SMSService (
    SMSServiceID int NOT NULL,
    ProcessTime datetime NULL,
    EndProcessTime datetime NULL,
    SMSMode int NULL,
    IsInTestMode bit NULL,
    ComputerName nvarchar(50) NULL,
    PollingInterval int NULL,
    PauseOnSat bit NULL,
    PauseOnSun bit NULL,
    PauseAtNight bit NULL,
    PauseFromTime nvarchar(5) NULL,
    PauseToTime nvarchar(5) NULL,
    Version nvarchar(20) NULL
)
GO
CREATE TABLE SMSReply (
    SMSReplyID int IDENTITY(1,1) PRIMARY KEY,
    Mobile nvarchar(13) NULL,
    ReplyText nvarchar(200) NULL,
    Replied smalldatetime NULL,
    Reg smalldatetime NULL,
    ReadByUser bit NULL,
    Status smallint NULL,
    ExternalID bigint NULL,
    SMS_SupplierId smallint NULL,
    PID int NULL,
    Business_ID int NULL,
    Customer_ID int NULL,
    Employee_ID int NULL,
    RALLAVIKChrypto image NULL
)
GO
CREATE TABLE RegSetting (
    Setting_ID int NOT NULL,
    SettingValue nvarchar(255) NULL
)
GO
CREATE TABLE lnkBookingSMS (
    Booking_ID int NOT NULL,
    SMS_ID int NOT NULL
)
GO
CREATE TABLE BookingObject (
    BookingID int NOT NULL,
    Status smallint NULL
)
GO
