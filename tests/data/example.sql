-- A small example booking database for the SMS service, made on the schema
-- (RALLAVIKSMSService/sql/schema.sql). Secrets are the Blowfish ciphers of the gateway
-- stand-ins' example accounts: 21st remote id remote-1, LinkMobility salon / secret / 42.
INSERT INTO RegSetting (Setting_ID, SettingValue) VALUES (25, '47')
-- Business 1 sends through 21st, 2 through LinkMobility, 3 is inactive, 4 has no settings and 5
-- names an unknown supplier.
INSERT INTO SMSSettings (Business_ID, SMS_SupplierId, SenderID, Active) VALUES (1, 1, 0xDB7A78F07DE3FC45B1E791D99CF1AD7A, 1)
INSERT INTO SMSSettings (Business_ID, SMS_SupplierId, LinkMobilityUserName, LinkMobilityServiceId, LinkMobilityPassword, Active) VALUES (2, 2, N'salon', 42, 0x78344B68D9C6E619, 1)
INSERT INTO SMSSettings (Business_ID, SMS_SupplierId, SenderID, Active) VALUES (3, 1, 0x1B22DD59545F1C26B1E791D99CF1AD7A, 0)
INSERT INTO SMSSettings (Business_ID, SMS_SupplierId, Active) VALUES (5, 9, 1)
-- SMS due now for each business; SMSID 1 to 5.
INSERT INTO SMS (Type, RequiresReply, Created, Scheduled, Expire, Status, Receiver, Sender, Message, Business_ID, Customer_ID) VALUES (1, 1, GETDATE(), DATEADD(HOUR, -1, GETDATE()), DATEADD(HOUR, 24, GETDATE()), 1, N'4790000001', N'Salon', N'Velkommen til timen, æøå & 100%', 1, 11)
INSERT INTO SMS (Type, RequiresReply, Created, Scheduled, Expire, Status, Receiver, Sender, Message, Business_ID, Customer_ID) VALUES (1, 1, GETDATE(), DATEADD(HOUR, -1, GETDATE()), DATEADD(HOUR, 24, GETDATE()), 1, N'4790000002', N'Salon', N'Svar JA for å bekrefte', 2, 12)
INSERT INTO SMS (Type, RequiresReply, Created, Scheduled, Expire, Status, Receiver, Sender, Message, Business_ID) VALUES (1, 0, GETDATE(), DATEADD(HOUR, -1, GETDATE()), DATEADD(HOUR, 24, GETDATE()), 1, N'4790000003', N'Salon', N'Inactive settings', 3)
INSERT INTO SMS (Type, RequiresReply, Created, Scheduled, Expire, Status, Receiver, Sender, Message, Business_ID) VALUES (1, 0, GETDATE(), DATEADD(HOUR, -1, GETDATE()), DATEADD(HOUR, 24, GETDATE()), 1, N'4790000004', N'Salon', N'No settings', 4)
INSERT INTO SMS (Type, RequiresReply, Created, Scheduled, Expire, Status, Receiver, Sender, Message, Business_ID) VALUES (1, 0, GETDATE(), DATEADD(HOUR, -1, GETDATE()), DATEADD(HOUR, 24, GETDATE()), 1, N'4790000005', N'Salon', N'Unknown supplier', 5)
-- SMSID 6 has expired; 7 belongs to a cancelled booking, 8 to a reservation.
INSERT INTO SMS (Type, RequiresReply, Created, Scheduled, Expire, Status, Receiver, Sender, Message, Business_ID) VALUES (1, 0, DATEADD(HOUR, -6, GETDATE()), DATEADD(HOUR, -5, GETDATE()), DATEADD(HOUR, -1, GETDATE()), 1, N'4790000006', N'Salon', N'Too late', 1)
INSERT INTO SMS (Type, RequiresReply, Created, Scheduled, Expire, Status, Receiver, Sender, Message, Business_ID) VALUES (1, 0, GETDATE(), DATEADD(HOUR, -1, GETDATE()), DATEADD(HOUR, 24, GETDATE()), 1, N'4790000007', N'Salon', N'Booking cancelled', 1)
INSERT INTO SMS (Type, RequiresReply, Created, Scheduled, Expire, Status, Receiver, Sender, Message, Business_ID) VALUES (1, 0, GETDATE(), DATEADD(HOUR, -1, GETDATE()), DATEADD(HOUR, 24, GETDATE()), 1, N'4790000008', N'Salon', N'Reservation', 1)
INSERT INTO BookingObject (BookingID, Status) VALUES (100, 4)
INSERT INTO BookingObject (BookingID, Status) VALUES (101, 3)
INSERT INTO lnkBookingSMS (Booking_ID, SMS_ID) VALUES (100, 7)
INSERT INTO lnkBookingSMS (Booking_ID, SMS_ID) VALUES (101, 8)
