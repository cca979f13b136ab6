-- 店铺调出(ShopTout)模块用到的表、视图和存储过程
-- 尺码数量字段 S1..S10: 第 n 个尺码(DictSize.FieldName = 'Sn')

CREATE TABLE Customer (
    Customer_ID VARCHAR(20) NOT NULL PRIMARY KEY,
    Customer_Na VARCHAR(100),
    Abbrev VARCHAR(50),
    Mathod VARCHAR(10),                     -- 自营/专柜/加盟
    AccountCustomer_ID VARCHAR(20),         -- 核算(上级)渠道
    AccountCustomerFlag BIT NOT NULL DEFAULT 0,
    Address VARCHAR(200),
    Tel VARCHAR(50),
    BuDiscount DECIMAL(9,2),                -- 补货、铺货、期货、买断折扣
    PuDiscount DECIMAL(9,2),
    QiDiscount DECIMAL(9,2),
    MaiDiscount DECIMAL(9,2)
)

CREATE TABLE CustomerAddress (
    Customer_ID VARCHAR(20) NOT NULL,
    AddressID VARCHAR(20) NOT NULL,
    Address VARCHAR(200),
    PRIMARY KEY (Customer_ID, AddressID)
)

CREATE TABLE [Right] (
    UserNo VARCHAR(20) NOT NULL PRIMARY KEY,
    UserName VARCHAR(50)
)

CREATE TABLE UserRight (
    UserNo VARCHAR(20) NOT NULL,
    RightID VARCHAR(50) NOT NULL,
    PRIMARY KEY (UserNo, RightID)
)

CREATE TABLE RightCust (
    UserNo VARCHAR(20) NOT NULL,
    Customer_ID VARCHAR(20) NOT NULL
)

CREATE TABLE RightCustEdit (
    UserNo VARCHAR(20) NOT NULL,
    Customer_ID VARCHAR(20) NOT NULL
)

CREATE TABLE BuisnessMan (
    BuisnessManID VARCHAR(20) NOT NULL PRIMARY KEY,
    Name VARCHAR(50)
)

CREATE TABLE Goods (
    Goods_No VARCHAR(30) NOT NULL PRIMARY KEY,
    Goods_Name VARCHAR(100),
    Size_Class VARCHAR(20),
    Pattern VARCHAR(50),
    Item VARCHAR(50),
    UnitPrice DECIMAL(18,2),
    DpPrice2 DECIMAL(18,2), DpPrice3 DECIMAL(18,2), DpPrice4 DECIMAL(18,2), DpPrice5 DECIMAL(18,2),
    DpPrice6 DECIMAL(18,2), DpPrice7 DECIMAL(18,2), DpPrice8 DECIMAL(18,2), DpPrice9 DECIMAL(18,2),
    DpPrice10 DECIMAL(18,2), DpPrice11 DECIMAL(18,2), DpPrice12 DECIMAL(18,2)
)

CREATE TABLE GoodsColor (
    Goods_No VARCHAR(30) NOT NULL,
    ColorID VARCHAR(10) NOT NULL,
    Color VARCHAR(50),
    PRIMARY KEY (Goods_No, ColorID)
)

CREATE TABLE DictSize (
    Size_Class VARCHAR(20) NOT NULL,
    Size VARCHAR(20) NOT NULL,
    FieldName VARCHAR(10) NOT NULL,
    DisplayIndex INT NOT NULL,
    PRIMARY KEY (Size_Class, Size)
)

CREATE TABLE GoodsSchemeField (
    UserNo VARCHAR(20) NOT NULL,
    ModuleID VARCHAR(50) NOT NULL,
    FieldName VARCHAR(50) NOT NULL,
    DisplayIndex INT
)

CREATE TABLE OptionsSet (
    OptionName VARCHAR(100) NOT NULL PRIMARY KEY,
    OptionData VARCHAR(500)
)

CREATE TABLE ChannelOptions (
    ChannelType VARCHAR(20) NOT NULL,
    Channel_ID VARCHAR(20) NOT NULL,
    OptionName VARCHAR(100) NOT NULL,
    OptionData VARCHAR(500),
    PRIMARY KEY (ChannelType, Channel_ID, OptionName)
)

CREATE TABLE Stock (
    Customer_ID VARCHAR(20) NOT NULL,
    Goods_No VARCHAR(30) NOT NULL,
    ColorID VARCHAR(10) NOT NULL,
    Long VARCHAR(10) NOT NULL,
    S1 INT, S2 INT, S3 INT, S4 INT, S5 INT, S6 INT, S7 INT, S8 INT, S9 INT, S10 INT,
    PRIMARY KEY (Customer_ID, Goods_No, ColorID, Long)
)

CREATE TABLE OrderBill (
    OrderID VARCHAR(20) NOT NULL PRIMARY KEY,
    Customer_ID VARCHAR(20),
    Status INT NOT NULL DEFAULT 0           -- 1 部分发货, 2 已发货
)

CREATE TABLE ShopApplyOut (
    ShopApplyOutID VARCHAR(10) NOT NULL PRIMARY KEY,
    ToutShop VARCHAR(20),
    TinShop VARCHAR(20),
    OrderID VARCHAR(20),
    Posted BIT NOT NULL DEFAULT 0,
    Flag BIT NOT NULL DEFAULT 0
)

CREATE TABLE ShopApplyOutGoods (
    ShopApplyOutGoodsID VARCHAR(20) NOT NULL PRIMARY KEY,
    ShopApplyOutID VARCHAR(10) NOT NULL REFERENCES ShopApplyOut (ShopApplyOutID) ON DELETE CASCADE,
    Goods_No VARCHAR(30) NOT NULL,
    Quantity INT
)

CREATE TABLE ShopApplyOutDetail (
    ShopApplyOutGoodsID VARCHAR(20) NOT NULL REFERENCES ShopApplyOutGoods (ShopApplyOutGoodsID) ON DELETE CASCADE,
    ColorID VARCHAR(10) NOT NULL,
    Long VARCHAR(10) NOT NULL,
    S1 INT, S2 INT, S3 INT, S4 INT, S5 INT, S6 INT, S7 INT, S8 INT, S9 INT, S10 INT,
    PRIMARY KEY (ShopApplyOutGoodsID, ColorID, Long)
)

CREATE TABLE ShopTout (
    ShopToutID VARCHAR(10) NOT NULL PRIMARY KEY,
    ShopApplyOutID VARCHAR(10),
    ToutShop VARCHAR(20) NOT NULL,
    TinShop VARCHAR(20) NOT NULL,
    Tout_Date DATETIME,
    LoadOutMode VARCHAR(10),                -- 补货/铺货/期货/买断
    LoadInMode VARCHAR(10),
    Manual_ID VARCHAR(30),
    BuisnessManID VARCHAR(20),
    AddressID VARCHAR(20),
    Remark VARCHAR(500),
    Operator VARCHAR(20),
    Input_Date DATETIME,
    Modi_Date DATETIME,
    Modi_Operator VARCHAR(20),
    Modi_OperatorTime DATETIME,
    Posted BIT NOT NULL DEFAULT 0,
    PostUser VARCHAR(20),
    PostedDate DATETIME,
    Flag BIT NOT NULL DEFAULT 0,
    JiZhang BIT NOT NULL DEFAULT 0,
    JiZhangOperator VARCHAR(20),
    JiZhangDate DATETIME,
    ExpressNo VARCHAR(50),
    LogisticsId VARCHAR(50),
    IsPrintExpress BIT
)

CREATE TABLE ShopToutGoods (
    ShopToutGoodsID VARCHAR(20) NOT NULL PRIMARY KEY,
    ShopToutID VARCHAR(10) NOT NULL REFERENCES ShopTout (ShopToutID) ON DELETE CASCADE,
    Goods_No VARCHAR(30) NOT NULL,
    Grade VARCHAR(20),
    Quantity INT,
    UnitPrice DECIMAL(18,2),
    BalancePrice DECIMAL(18,2),
    InPrice DECIMAL(18,2),
    Discount DECIMAL(9,2),
    LoadOutDiscount DECIMAL(9,2),
    Explain VARCHAR(200)
)

CREATE TABLE ShopToutDetail (
    ShopToutGoodsID VARCHAR(20) NOT NULL REFERENCES ShopToutGoods (ShopToutGoodsID) ON DELETE CASCADE,
    ColorID VARCHAR(10) NOT NULL,
    Long VARCHAR(10) NOT NULL,
    S1 INT, S2 INT, S3 INT, S4 INT, S5 INT, S6 INT, S7 INT, S8 INT, S9 INT, S10 INT,
    PRIMARY KEY (ShopToutGoodsID, ColorID, Long)
)

CREATE TABLE ShopLoadOutAddress (
    ShopLoadOutID VARCHAR(10) NOT NULL,
    Consignee VARCHAR(50),
    ConsigneeAddress VARCHAR(200),
    PostCode VARCHAR(10),
    Mobile VARCHAR(30),
    TransportCompany VARCHAR(50),
    PaymentMode VARCHAR(20),
    TransportNo VARCHAR(50),
    ContactionMode VARCHAR(50)
)

CREATE TABLE ShopTin (
    ShopTinID VARCHAR(10) NOT NULL PRIMARY KEY,
    ShopToutID VARCHAR(10),
    ToutShop VARCHAR(20),
    TinShop VARCHAR(20),
    Tin_Date DATETIME,
    Type INT,
    Remark VARCHAR(8000),
    Operator VARCHAR(20),
    Input_Date DATETIME,
    Modi_Date DATETIME,
    Posted BIT NOT NULL DEFAULT 0,
    PostUser VARCHAR(20),
    PostedDate DATETIME
)

CREATE TABLE ShopTinGoods (
    ShopTinGoodsID VARCHAR(20) NOT NULL PRIMARY KEY,
    ShopTinID VARCHAR(10) NOT NULL REFERENCES ShopTin (ShopTinID) ON DELETE CASCADE,
    Goods_No VARCHAR(30) NOT NULL,
    Grade VARCHAR(20),
    Quantity INT,
    BalancePrice DECIMAL(18,2),
    UnitPrice DECIMAL(18,2),
    Discount DECIMAL(9,2),
    OutPrice DECIMAL(18,2),
    LoadOutDiscount DECIMAL(9,2)
)

CREATE TABLE ShopTinDetail (
    ShopTinGoodsID VARCHAR(20) NOT NULL REFERENCES ShopTinGoods (ShopTinGoodsID) ON DELETE CASCADE,
    ColorID VARCHAR(10) NOT NULL,
    Long VARCHAR(10) NOT NULL,
    S1 INT, S2 INT, S3 INT, S4 INT, S5 INT, S6 INT, S7 INT, S8 INT, S9 INT, S10 INT,
    PRIMARY KEY (ShopTinGoodsID, ColorID, Long)
)

-- 调入实收(与调出比对)
CREATE TABLE ShopTinSSGoods (
    ShopTinSSGoodsID VARCHAR(20) NOT NULL PRIMARY KEY,
    ShopTinID VARCHAR(10) NOT NULL REFERENCES ShopTin (ShopTinID) ON DELETE CASCADE,
    Goods_No VARCHAR(30) NOT NULL,
    Grade VARCHAR(20),
    Quantity INT,
    BalancePrice DECIMAL(18,2),
    UnitPrice DECIMAL(18,2),
    Discount DECIMAL(9,2),
    OutPrice DECIMAL(18,2),
    LoadOutDiscount DECIMAL(9,2)
)

CREATE TABLE ShopTinSSDetail (
    ShopTinSSGoodsID VARCHAR(20) NOT NULL REFERENCES ShopTinSSGoods (ShopTinSSGoodsID) ON DELETE CASCADE,
    ColorID VARCHAR(10) NOT NULL,
    Long VARCHAR(10) NOT NULL,
    S1 INT, S2 INT, S3 INT, S4 INT, S5 INT, S6 INT, S7 INT, S8 INT, S9 INT, S10 INT,
    PRIMARY KEY (ShopTinSSGoodsID, ColorID, Long)
)

CREATE TABLE ShopTinCompare (
    ShopTinID VARCHAR(10) NOT NULL,
    Goods_No VARCHAR(30) NOT NULL,
    Quantity INT
)

CREATE TABLE DictAccountingType (
    AccountingType INT NOT NULL PRIMARY KEY,
    AccountingName VARCHAR(20)
)

CREATE TABLE Accounting (
    AccountingID UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    ModuleID VARCHAR(20) NOT NULL,
    BillID VARCHAR(20) NOT NULL,
    AccountingType INT,                     -- 1 应收增加, 2 应收减少
    RegistrationID VARCHAR(20),             -- 核销渠道
    PriceType VARCHAR(10)
)

CREATE TABLE AccountingList (
    AccountingID UNIQUEIDENTIFIER NOT NULL,
    Goods_No VARCHAR(30) NOT NULL,
    Price DECIMAL(18,2),
    Quantity INT,
    Amount DECIMAL(18,2)
)

CREATE TABLE BillPrint (
    BillType VARCHAR(20) NOT NULL,
    BillNo VARCHAR(20) NOT NULL,
    PrintDate DATETIME
)

CREATE TABLE DocumentPrintingLog (
    OrderNO VARCHAR(20) NOT NULL,
    OrderType INT NOT NULL,                 -- 6 渠道调出
    ExpressNo VARCHAR(50),
    LogisticsId VARCHAR(50),
    EBillType VARCHAR(20),
    RequestData VARCHAR(4000)
)

CREATE TABLE GoodsLabel (
    LabelNo VARCHAR(50) NOT NULL PRIMARY KEY,
    Goods_No VARCHAR(30) NOT NULL,
    ColorID VARCHAR(10),
    Long VARCHAR(10),
    Size VARCHAR(20),
    Status INT NOT NULL DEFAULT 0,          -- 2 在途
    Customer_ID VARCHAR(20),
    Position INT NOT NULL DEFAULT 0
)

CREATE TABLE GoodsLabelBill (
    LabelNo VARCHAR(50) NOT NULL,
    AccBillType VARCHAR(20) NOT NULL,
    AccBillNo VARCHAR(20) NOT NULL,
    CartonMark VARCHAR(50),
    UpdateTime DATETIME
)

CREATE TABLE Delivery (
    DeliveryID VARCHAR(10) NOT NULL PRIMARY KEY,
    Customer_ID VARCHAR(20),
    Manual_ID VARCHAR(30),
    Delivery_Date DATETIME,
    Mode VARCHAR(10),
    Remark VARCHAR(500),
    Posted BIT NOT NULL DEFAULT 0
)

CREATE TABLE DeliveryGoods (
    DeliveryGoodsID VARCHAR(20) NOT NULL PRIMARY KEY,
    DeliveryID VARCHAR(10) NOT NULL REFERENCES Delivery (DeliveryID) ON DELETE CASCADE,
    Goods_No VARCHAR(30) NOT NULL,
    Quantity INT,
    Discount DECIMAL(9,2),
    UnitPrice DECIMAL(18,2),
    BalancePrice DECIMAL(18,2)
)

CREATE TABLE DeliveryDetail (
    DeliveryGoodsID VARCHAR(20) NOT NULL REFERENCES DeliveryGoods (DeliveryGoodsID) ON DELETE CASCADE,
    ColorID VARCHAR(10) NOT NULL,
    Long VARCHAR(10) NOT NULL,
    S1 INT, S2 INT, S3 INT, S4 INT, S5 INT, S6 INT, S7 INT, S8 INT, S9 INT, S10 INT,
    PRIMARY KEY (DeliveryGoodsID, ColorID, Long)
)

-- 推送中台的任务: Status 0 待发送, 1 已发送, 2 失败
CREATE TABLE CentralTask (
    TaskID INT NOT NULL PRIMARY KEY,
    TaskName VARCHAR(50),
    BillID VARCHAR(20),
    TaskType INT,
    Status INT NOT NULL DEFAULT 0,
    Message VARCHAR(4000),
    CreateTime DATETIME,
    SendTime DATETIME
)

INSERT INTO DictAccountingType (AccountingType, AccountingName) VALUES (1, '应收增加')
INSERT INTO DictAccountingType (AccountingType, AccountingName) VALUES (2, '应收减少')
GO

CREATE VIEW vGoodsColor
AS
SELECT Goods_No, ColorID, Color FROM GoodsColor
GO

CREATE VIEW vGoodsColorID
AS
SELECT Goods_No, ColorID, Color FROM GoodsColor
GO

CREATE VIEW vGoodsSize
AS
SELECT G.Goods_No, D.Size, D.FieldName, D.DisplayIndex
FROM Goods G
     INNER JOIN DictSize D ON D.Size_Class = G.Size_Class
GO

-- 渠道的吊牌价
CREATE VIEW vGoodsDpPrice
AS
SELECT G.Goods_No, C.Customer_ID, G.UnitPrice AS DpPriceByBatch, G.UnitPrice AS DpPriceByRetail
FROM Goods G
     CROSS JOIN Customer C
GO

-- 渠道(@Customer_ID)对商品表(@GoodsTable 的 Goods_No)的补货、铺货、期货、买断价,写入表 @DataTable
CREATE PROCEDURE p_GetPriceByBatch
    @Customer_ID VARCHAR(20),
    @GoodsTable VARCHAR(100),
    @DataTable VARCHAR(100)
AS
BEGIN
    IF OBJECT_ID(@DataTable) IS NOT NULL
        EXEC ('DROP TABLE [' + @DataTable + ']')
    EXEC ('SELECT DISTINCT G.Goods_No,'
        + ' CAST(G.UnitPrice * ISNULL(C.BuDiscount,1) AS DECIMAL(18,2)) AS BuPrice,'
        + ' CAST(G.UnitPrice * ISNULL(C.PuDiscount,1) AS DECIMAL(18,2)) AS PuPrice,'
        + ' CAST(G.UnitPrice * ISNULL(C.QiDiscount,1) AS DECIMAL(18,2)) AS QiPrice,'
        + ' CAST(G.UnitPrice * ISNULL(C.MaiDiscount,1) AS DECIMAL(18,2)) AS MaiPrice'
        + ' INTO [' + @DataTable + ']'
        + ' FROM [' + @GoodsTable + '] T INNER JOIN Goods G ON G.Goods_No = T.Goods_No'
        + ' INNER JOIN Customer C ON C.Customer_ID = ''' + @Customer_ID + '''')
END
GO

-- 订单的调出申请都已有审核的调出单时为已发货(2),否则为部分发货(1)
CREATE PROCEDURE pn_SetOrderStatusByShopTout
    @OrderID VARCHAR(20)
AS
BEGIN
    UPDATE OrderBill
    SET Status = CASE WHEN EXISTS (SELECT 1 FROM ShopApplyOut A
                                   WHERE A.OrderID = @OrderID
                                     AND NOT EXISTS (SELECT 1 FROM ShopTout T WHERE T.ShopApplyOutID = A.ShopApplyOutID AND T.Posted = 1))
                      THEN 1 ELSE 2 END
    WHERE OrderID = @OrderID
END
GO
