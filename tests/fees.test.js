const test = require("node:test");
const assert = require("node:assert");
const fees = require("../src/app/fees.js");

test("urban ALS1 emergency, GPCI 1.000, 10 miles", () => {
    // base 286.64 x 1.90 x 1.000 x 1.02 = 555.51; mileage 10 x 9.21 x 1.02 = 93.94
    assert.deepStrictEqual(fees.estimate("A0427", "urban", "1.000", "10"),
        { base: 555.51, mileage: 93.94, total: 649.45, medicare: 519.56, patient: 129.89 });
});

test("super rural BLS non-emergency, GPCI 0.9, 25 miles", () => {
    // base 286.64 x 1.00 x (0.30 + 0.63) x 1.03 x 1.226 = 336.63; mileage (17 x 1.5 + 8) x 9.21 x 1.03 = 317.79
    assert.deepStrictEqual(fees.estimate("A0428", "superRural", "0.9", "25"),
        { base: 336.63, mileage: 317.79, total: 654.42, medicare: 523.54, patient: 130.88 });
});

test("empty miles are refused", () => {
    assert.match(fees.estimate("A0428", "urban", "1.000", "").error, /loaded miles/);
});
