namespace ObneTix.App.Models;

public enum PickSort { Name, Size }

public enum QrStage { Waiting, Confirmed, Expired }

public enum PurchaseStage { Loading, List, Paying, Paid, Failed }
