SELECT * FROM Orders o WHERE o.CustomerId = NULL;
DELETE FROM dbo.Orders;
EXEC('SELECT 1 ' + @name);
