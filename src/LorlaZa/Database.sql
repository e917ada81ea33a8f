-- The tables that LorlaZa reads and writes.
CREATE TABLE dbo.SMSCenter (
    SMSID bigint IDENTITY(1,1) PRIMARY KEY,
    Number nvarchar(50),
    Message nvarchar(4000),
    GroupSending bit,
    SendSMS bit,
    SendDate datetime,
    SendTime nvarchar(10),
    ReturnCode nvarchar(500)
);

CREATE TABLE dbo.Setup1 (
    Name nvarchar(100) PRIMARY KEY,
    StringValue nvarchar(4000),
    BooleanValue bit,
    DecimalValue decimal(18, 4)
);
