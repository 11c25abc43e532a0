CREATE TABLE [dbo].[Document] (
    [protocol_id] INT NOT NULL,
    [url] NVARCHAR(2048) NOT NULL,
    [xml] XML NOT NULL
);
