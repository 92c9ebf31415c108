CREATE TABLE DBVersion (version nvarchar(50));
CREATE TABLE VisitorsPicture (idVisitorsPictures uniqueidentifier PRIMARY KEY, idVisitors uniqueidentifier, imageName nvarchar(255), imageBytes varbinary(max));
CREATE TABLE LprInfoReceived (idLprInfoReceived uniqueidentifier PRIMARY KEY, [date] datetime, plate nvarchar(50), imageName nvarchar(255), imageBytes varbinary(max), idDevices uniqueidentifier);
