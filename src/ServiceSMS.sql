CREATE TABLE ServiceSMS (
    ID INT PRIMARY KEY,
    UserID TEXT,
    Pwd TEXT,
    ProviderSite TEXT,
    MobileNo TEXT,
    Message TEXT,
    SMSRotation TEXT,
    RTS_Date TEXT,
    RTS_Day INT,
    RTS_Month INT,
    RTS_Year INT,
    SentDateTime TEXT
);
