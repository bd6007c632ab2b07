CREATE TABLE IF NOT EXISTS `MetaData` (
    `Application` VARCHAR(50) NOT NULL,
    `ContentID` CHAR(36) NOT NULL,
    `LangID` INT NOT NULL,
    `KeyValue` VARCHAR(100) NOT NULL,
    `CntPrntID` CHAR(36) NULL,
    `ShortText` VARCHAR(255) NULL,
    `LongText` TEXT NULL,
    `IntegerValue` INT NULL,
    `FloatValue` DOUBLE NULL,
    `DateTimeValue` DATETIME NULL,
    PRIMARY KEY (`Application`, `ContentID`, `LangID`, `KeyValue`)
)
